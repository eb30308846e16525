using UnityEngine;

// This is a rotator block
// It rotates attached blocks to its front
// The top of the attached block rotates as well as the rest of the block
public class RotatorBlock : Block {
	public const int TAG = 25;
	public const int TAG_ACTIVE = 26;
	public const int TAG_AFTERGLOW = 27;
	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new RotatorBlock();
	}

	/// <summary>
	/// The front is left unattached because that side carries the block being rotated.
	/// </summary>
	internal override bool BuildAttachedToNeighbor (UnitVector3Int in_direction) {
		return in_direction != rotation.forward;
	}
}
