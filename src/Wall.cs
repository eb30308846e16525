using UnityEngine;

// This is a wall
// Walls are the level's fixed frame, drawn as meshes by kind; a block attached to a wall is fixed
public class Wall : BaseBlock {
	/// <summary>
	/// A wall of kind k has the tag TAG0 - k, below every block and product tag.
	/// </summary>
	public const int TAG0 = -1;
	public byte kind;

	internal override int Tag { get { return TAG0 - kind; } }

	internal override BaseBlock Dup1() {
		return new Wall { kind = kind };
	}
}
