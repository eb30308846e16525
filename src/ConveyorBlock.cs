using UnityEngine;

// This is a conveyor block
// It moves cargo on top of it (it has a belt on top)
public class ConveyorBlock : Block {
	public const int TAG = 1;
	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new ConveyorBlock();
	}

	/// <summary>
	/// Every side except the belt face attaches, so cargo riding on top is never welded to the
	/// conveyor.
	/// </summary>
	internal override bool BuildAttachedToNeighbor (UnitVector3Int in_direction) {
		return in_direction != rotation.up;
	}
}
