using UnityEngine;

// This is a product block
// Inputs bring products in and outputs take them away; its kind says which product it is
public class ProductBlock : Block {
	/// <summary>
	/// A product of kind k has the tag TAG0 - k, so World draws it from cells[127 - k].
	/// </summary>
	public const int TAG0 = 127;
	public byte kind;

	/// <summary>
	/// A kind that has no product prefab is drawn as kind 12.
	/// </summary>
	internal override int Tag {
		get {
			var game_prefabs = NanIndustryVR.SceneLoader.game_prefabs;
			if (game_prefabs != null && kind >= game_prefabs.products.Length)
				return TAG0 - 12;
			return TAG0 - kind;
		}
	}

	internal override BaseBlock Dup1() {
		return new ProductBlock { kind = kind };
	}

	/// <summary>
	/// A product attaches to nothing by itself; only welders join it to other products.
	/// </summary>
	internal override bool BuildAttachedToNeighbor (UnitVector3Int in_direction) {
		return false;
	}
}
