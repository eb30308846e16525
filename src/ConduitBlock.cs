using UnityEngine;

// This is a electric conduit block
// It attach blocks and conduts to the front side
public class ConduitBlock : Block {
	public const int TAG = 4;
	public const int TAG_ACTIVE = 12;
	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new ConduitBlock();
	}

	/// <summary>
	/// Power enters from every side but the front, so current only flows out forward.
	/// </summary>
	internal override bool ReceiveElectricity (UnitVector3Int in_direction) {
		return in_direction != rotation.forward;
	}

	/// <summary>
	/// The same front face is also left unattached, matching the conduction side.
	/// </summary>
	internal override bool BuildAttachedToNeighbor (UnitVector3Int in_direction) {
		return in_direction != rotation.forward;
	}
}
