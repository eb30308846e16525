using UnityEngine;

// This is a block of the factory
// Blocks that share a group move as one body; a block without a group is fixed
public abstract class Block : BaseBlock {
	public Group group;

	/// <summary>
	/// Whether the face towards in_direction joins the neighbour there into the same body when
	/// the geometry is built (both faces must agree). Every face does unless a block says
	/// otherwise.
	/// </summary>
	internal virtual bool BuildAttachedToNeighbor (UnitVector3Int in_direction) {
		return true;
	}

	/// <summary>
	/// Whether power reaching the face towards in_direction powers this block. Only the blocks
	/// that use power (pushers, blockers, conduits) take it.
	/// </summary>
	internal virtual bool ReceiveElectricity (UnitVector3Int in_direction) {
		return false;
	}

	/// <summary>
	/// A body holding an always-fixed block is fixed.
	/// </summary>
	internal virtual bool IsAlwaysFixed {
		get {
			return false;
		}
	}

	/// <summary>
	/// Whether an eviscerator destroys the block when it is in front of it; every block can be.
	/// </summary>
	internal virtual bool CanBeDestroyed {
		get {
			return true;
		}
	}

	/// <summary>
	/// Where the block was before the step that made it: its position less its group's movement.
	/// </summary>
	internal Vector3Int GetOldPosition() {
		if (group == null)
			return position;
		return position - group.movement;
	}
}
