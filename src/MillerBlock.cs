/// <summary>
/// Always-fixed block that builds attached to every neighbour direction except its own forward one.
/// </summary>
public class MillerBlock : Block {
	public const int TAG = 30;
	internal override int Tag { get { return TAG; } }

	internal override BaseBlock Dup1() {
		return new MillerBlock();
	}

	internal override bool BuildAttachedToNeighbor (UnitVector3Int in_direction) {
		return in_direction != rotation.forward;
	}

	internal override bool IsAlwaysFixed {
		get {
			return true;
		}
	}
}
