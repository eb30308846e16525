using UnityEngine;

// The base of everything a model holds in a cell: the walls and the blocks
public abstract class BaseBlock {
	public Vector3Int position;
	public RotationInt rotation;

	/// <summary>
	/// What the block is for the tools, the prefabs and the level files (the TAG constants).
	/// </summary>
	internal abstract int Tag { get; }

	/// <summary>
	/// A new block of the same class and kind; the caller sets its position and rotation.
	/// </summary>
	internal abstract BaseBlock Dup1();

	/// <summary>
	/// A removed block stands for a level's block taken away: it is neither built nor locks its
	/// cell. None of the classes here is one.
	/// </summary>
	internal virtual bool IsRemoved {
		get {
			return false;
		}
	}
}
