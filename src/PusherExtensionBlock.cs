using UnityEngine;

// This is a pusher extension block
// It enables a neigbouring pusher block to push two (or more) blocks,
// since it allows blocks to pass through it.
// You can chain these to push more blocks.
public class PusherExtensionBlock : Block {
	public const int TAG = 7;
	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new PusherExtensionBlock();
	}

	/// <summary>
	/// Inverse of most blocks: only the front face attaches, every other side stays loose.
	/// </summary>
	internal override bool BuildAttachedToNeighbor (UnitVector3Int in_direction) {
		return in_direction == rotation.forward;
	}
}
