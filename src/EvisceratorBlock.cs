using UnityEngine;

// This is a eviscerator block
// It destroys every block pushed forward through it or pushed down from its
// top in case the enevitable pushing block has high enough quality
public class EvisceratorBlock : Block {
	public const int TAG = 9;
	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new EvisceratorBlock();
	}

	/// <summary>
	/// The front face stays unattached so blocks can be pushed through it.
	/// </summary>
	internal override bool BuildAttachedToNeighbor (UnitVector3Int in_direction) {
		return in_direction != rotation.forward;
	}
}
