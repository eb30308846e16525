using UnityEngine;

// Same as ArrowBlock but doesn't pass the direction data
public class ArrowStopBlock : ArrowBlock {
	/// <summary>
	/// Keeps the arrow's rules; only the tag tells the two apart.
	/// </summary>
	public const int TAG = 29;
	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new ArrowStopBlock();
	}
}
