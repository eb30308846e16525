using UnityEngine;

// This is a welder block
// It attaches blocks to the bottom of it (its down facing direction)
public class WelderBlock : Block {
	public const int TAG = 2;
	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new WelderBlock();
	}

	/// <summary>
	/// Only the bottom face stays loose, since that is where blocks get welded instead.
	/// </summary>
	internal override bool BuildAttachedToNeighbor (UnitVector3Int in_direction) {
		return in_direction != rotation.down;
	}
}
