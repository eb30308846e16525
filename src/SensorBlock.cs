using UnityEngine;

// This is a sensor block
// It attaches blocks to its back
public class SensorBlock : Block {
	public const int TAG = 3;
	public const int TAG_INACTIVE = 11;

	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new SensorBlock();
	}

	/// <summary>
	/// The front sensing face never attaches; all other sides join neighbours.
	/// </summary>
	internal override bool BuildAttachedToNeighbor (UnitVector3Int in_direction) {
		return in_direction != rotation.forward;
	}
}
