using UnityEngine;

// This is a blocker extension block
// It enables a neighbouring blocker block to block move two
// blocks when pushed, instead of only one.
// You can chain these to block move more blocks.
public class BlockerExtensionBlock : PusherExtensionBlock {
	/// <summary>
	/// Keeps the pusher extension's front-only attachment and changes only the tag.
	/// </summary>
	public const int TAG = 8;
	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new BlockerExtensionBlock();
	}
}
