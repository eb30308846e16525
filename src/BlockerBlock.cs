using UnityEngine;

// This is a blocker block
// It allows up to one block to pass through it when pushed
// by a neighbouring pusher block
public class BlockerBlock : PusherBlock {
	/// <summary>
	/// Inherits the pusher's power and attachment rules, so only the tag differs.
	/// </summary>
	public const int TAG = 6;
	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new BlockerBlock();
	}
}
