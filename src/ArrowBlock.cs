using UnityEngine;

// This is an arrow block
// It has a set direction. When instantiated or built, it sets the rotation
// of the current cargo block to its own
// It cannot be rotated
public class ArrowBlock : Block {
	public const int TAG = 28;
	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new ArrowBlock();
	}

	/// <summary>
	/// Returns false for every direction, so it never attaches to any neighbour.
	/// </summary>
	internal override bool BuildAttachedToNeighbor (UnitVector3Int in_direction) {
		return false;
	}

	/// <summary>
	/// Being fixed keeps its set direction from changing.
	/// </summary>
	internal override bool IsAlwaysFixed {
		get {
			return true;
		}
	}
}
