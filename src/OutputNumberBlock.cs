/*
 * Always-fixed block that carries an output index and builds attached only to side neighbours, not
 * those above or below.
 */
using UnityEngine;

public class OutputNumberBlock : Block {
	public const int TAG = 23;
	public const int TAG0 = 13;
	public int output_index;
	/// <summary>
	/// TAG10 is an alias of TAG, so both equal 23.
	/// </summary>
	public const int TAG10 = TAG;
	public const int TAGX = 24;

	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new OutputNumberBlock();
	}

	internal override bool BuildAttachedToNeighbor (UnitVector3Int in_direction) {
		return in_direction != rotation.up && in_direction != rotation.down;
	}

	internal override bool IsAlwaysFixed {
		get {
			return true;
		}
	}
}
