using UnityEngine;

// This is a pusher block
// It pushes up to one block forward away from the neigbouring sensor
public class PusherBlock : Block {
	public const int TAG = 5;
	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new PusherBlock();
	}

	/// <summary>
	/// The front face neither takes power nor attaches, leaving it free to push.
	/// </summary>
	internal override bool ReceiveElectricity (UnitVector3Int in_direction) {
		return in_direction != rotation.forward;
	}

	internal override bool BuildAttachedToNeighbor (UnitVector3Int in_direction) {
		return in_direction != rotation.forward;
	}
}
