using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NanIndustryVR {
/// <summary>
/// The blocks of a level (World.model_base) or of a player's solution (World.model), one block a
/// cell, and the input rate. In the level editor both are the same object.
///
/// Level and solution files hold four ints a block:
///   [0]  bits 0-15: the tag (signed 16 bits), bits 16-23: the rotation byte (RotationInt.ToByte),
///        bits 24-31: the block's extra byte: a wall's or a product's kind (so that a product
///        drawn as kind 12 keeps its own kind), an output counter's index, else 0;
///   [1], [2], [3]: the position x, y, z.
/// For example a conveyor (tag 1) at (0, 0, -1) turned by rotation byte 43 (the identity) is
/// { 0x002B0001, 0, 0, -1 }, and a wall of kind 2 (tag -3) at (4, -1, 0) is { 0x022BFFFD, 4, -1, 0 }.
/// </summary>
public partial class Model {
	public interface ILevel {
		int MinInputSteps { get; set; }
		int[] Blocks { get; set; }
	}
	
	/// <summary>
	/// False: nothing to save. SolutionsRemainValid: changed in a way that keeps saved results
	/// (title, author, sky, the level's default input rate). True: changed in a way that changes the
	/// results (blocks, hidden blocks, the solution's input rate).
	/// </summary>
	public enum Modified { False, SolutionsRemainValid, True }
	
	public readonly Dictionary<Vector3Int, BaseBlock> blocks = new Dictionary<Vector3Int, BaseBlock>();
	
	Modified modify_calls;
	bool blocks_changed;
	int[] saved_blocks = new int[0];
	
	/// <summary>
	/// Blocks count as modified only if they differ from when the model was loaded or last marked
	/// unmodified: a block picked up and put back, or an edit undone, changes no result.
	/// </summary>
	public Modified modified {
		get {
			if(blocks_changed && !EncodeBlocks().SequenceEqual(saved_blocks)) return Modified.True;
			return modify_calls;
		}
	}
	
	/// <summary>
	/// A model made from nothing (the hard-coded floor of a new level) has the rate of
	/// Level.NewLevel.
	/// </summary>
	const int DEFAULT_MIN_INPUT_STEPS = 4;
	int min_input_steps = DEFAULT_MIN_INPUT_STEPS;
	/// <summary>
	/// The number of cycles between two inputs at the fastest (1 = every cycle). A level's value is
	/// the rate a new solution starts with; 0 in a solution file means the level's value is used.
	/// </summary>
	public int MinInputSteps { get { return min_input_steps; } }
	
	/// <summary>
	/// Never downgrades: once something changed the results, a later change that keeps them does not
	/// make the saved solutions valid again.
	/// </summary>
	public void Modify(bool solutions_remain_valid) {
		if(!solutions_remain_valid) modify_calls = Modified.True;
		else if(modify_calls == Modified.False) modify_calls = Modified.SolutionsRemainValid;
	}
	
	public void MarkNoLongerModified() {
		modify_calls = Modified.False;
		blocks_changed = false;
		saved_blocks = EncodeBlocks();
	}
	
	/// <summary>
	/// Puts the block at its position, replacing any block already there.
	/// </summary>
	public void AddBlock(BaseBlock block) {
		blocks[block.position] = block;
		blocks_changed = true;
	}
	
	public void RemoveBlock(Vector3Int position) {
		if(blocks.Remove(position)) blocks_changed = true;
	}
	
	public void RemoveAllBlocks() {
		blocks.Clear();
		blocks_changed = true;
	}
	
	public void ChangeMinInputSteps(int min_input_steps, bool solutions_remain_valid) {
		if(min_input_steps == this.min_input_steps) return;
		this.min_input_steps = min_input_steps;
		Modify(solutions_remain_valid);
	}
	
	/* ---------- files ---------- */
	
	/// <summary>
	/// Writes the blocks, sorted by position so that the same model always gives the same file,
	/// and the input rate into the level or solution file.
	/// </summary>
	public void Serialize(ILevel level, bool mark_no_longer_modified) {
		level.MinInputSteps = min_input_steps;
		level.Blocks = EncodeBlocks();
		if(mark_no_longer_modified) MarkNoLongerModified();
	}
	
	int[] EncodeBlocks() {
		var data = new List<int>(4 * blocks.Count);
		foreach(var kv in blocks.OrderBy(kv => kv.Key.x).ThenBy(kv => kv.Key.y).ThenBy(kv => kv.Key.z)) {
			var block = kv.Value;
			data.Add((block.Tag & 0xFFFF) | (block.rotation.ToByte() << 16) | (GetExtra(block) << 24));
			data.Add(kv.Key.x);
			data.Add(kv.Key.y);
			data.Add(kv.Key.z);
		}
		return data.ToArray();
	}
	
	/// <summary>
	/// Replaces the whole content by the file's; blocks of unknown tags are dropped with a warning.
	/// Loading is not an edit, so the model comes out unmodified.
	/// </summary>
	public void Deserialize(ILevel level) {
		blocks.Clear();
		min_input_steps = level.MinInputSteps;
		var data = level.Blocks;
		if(data != null) {
			for(int i=0; i+3<data.Length; i+=4) {
				int tag = (short)(data[i] & 0xFFFF);
				var block = DeserializeBlock(tag);
				if(block == null) {
					Debug.LogWarning("unknown block tag " + tag + " in level data, block dropped");
					continue;
				}
				SetExtra(block, (data[i] >> 24) & 0xFF);
				block.position = new Vector3Int(data[i+1], data[i+2], data[i+3]);
				block.rotation = GetRotation((data[i] >> 16) & 0xFF);
				blocks[block.position] = block;
			}
		}
		MarkNoLongerModified();
	}
	
	static int GetExtra(BaseBlock block) {
		if(block is Wall wall) return wall.kind;
		if(block is ProductBlock product) return product.kind;
		if(block is OutputNumberBlock output) return output.output_index & 0xFF;
		return 0;
	}
	
	static void SetExtra(BaseBlock block, int extra) {
		if(block is Wall wall) wall.kind = (byte)extra;
		else if(block is ProductBlock product) product.kind = (byte)extra;
		else if(block is OutputNumberBlock output) output.output_index = extra;
	}
	
	/// <summary>
	/// The rotation whose ToByte() is the given byte (RotationInt._quaternion holds one for each
	/// of the 24); an unknown byte gives the identity.
	/// </summary>
	static RotationInt GetRotation(int rotation_byte) {
		var q = rotation_byte < RotationInt._quaternion.Length ? RotationInt._quaternion[rotation_byte] : null;
		return q.HasValue ? RotationInt.RoundToInt(q.Value) : RotationInt.identity;
	}
	
	/// <summary>
	/// A new block for the tag of a tool or a file, at the origin with no rotation; null for a tag
	/// that no block has. Walls have tags Wall.TAG0 - kind (-1 to -256), products
	/// ProductBlock.TAG0 - kind (127 down to 31). Pusher and blocker extensions are made when the
	/// geometry is built, and tags 11 to 24, 26 and 27 are only looks, so none of them is here.
	/// </summary>
	public static BaseBlock DeserializeBlock(int tag) {
		if(tag <= Wall.TAG0 && tag > Wall.TAG0 - 256)
			return new Wall { kind = (byte)(Wall.TAG0 - tag) };
		if(tag <= ProductBlock.TAG0 && tag > MillerBlock.TAG)
			return new ProductBlock { kind = (byte)(ProductBlock.TAG0 - tag) };
		switch(tag) {
			case PlatformBlock.TAG: return new PlatformBlock();
			case ConveyorBlock.TAG: return new ConveyorBlock();
			case WelderBlock.TAG: return new WelderBlock();
			case SensorBlock.TAG: return new SensorBlock();
			case ConduitBlock.TAG: return new ConduitBlock();
			case PusherBlock.TAG: return new PusherBlock();
			case BlockerBlock.TAG: return new BlockerBlock();
			case EvisceratorBlock.TAG: return new EvisceratorBlock();
			case InputConveyorBlock.TAG: return new InputConveyorBlock();
			case OutputNumberBlock.TAG: return new OutputNumberBlock();
			case RotatorBlock.TAG: return new RotatorBlock();
			case ArrowBlock.TAG: return new ArrowBlock();
			case ArrowStopBlock.TAG: return new ArrowStopBlock();
			case MillerBlock.TAG: return new MillerBlock();
			default: return null;
		}
	}
	
	/* ---------- combining and placing ---------- */
	
	/// <summary>
	/// The model that is built and shown: the level's blocks that are not removed, then the
	/// solution's blocks. With base_locked (playing) a cell held by a level's block keeps it and the
	/// solution's block there is left out; otherwise the solution's block replaces it. The input
	/// rate is the solution's, or the level's while the solution has none. The blocks are shared,
	/// not copied: models never change a block once added.
	/// </summary>
	public static Model MakeUnion(Model model_base, Model model, bool base_locked) {
		var result = new Model();
		foreach(var kv in model_base.blocks)
			if(!kv.Value.IsRemoved)
				result.blocks[kv.Key] = kv.Value;
		if(model != null && model != model_base) {
			foreach(var kv in model.blocks) {
				if(base_locked && result.blocks.ContainsKey(kv.Key)) continue;
				result.blocks[kv.Key] = kv.Value;
			}
		}
		result.min_input_steps = model != null && model.min_input_steps > 0 ?
			model.min_input_steps : model_base.min_input_steps;
		return result;
	}
	
	bool GetBounds(Func<BaseBlock, bool> filter, out Vector3Int vmin, out Vector3Int vmax) {
		bool any = false;
		vmin = vmax = Vector3Int.zero;
		foreach(var kv in blocks) {
			if(kv.Value.IsRemoved || !filter(kv.Value)) continue;
			if(!any) { vmin = vmax = kv.Key; any = true; }
			else { vmin = Vector3Int.Min(vmin, kv.Key); vmax = Vector3Int.Max(vmax, kv.Key); }
		}
		return any;
	}
	
	/// <summary>
	/// The centre of the box around all blocks, in model coordinates; the origin when empty.
	/// </summary>
	public Vector3 LocateCenter() {
		Vector3Int vmin, vmax;
		GetBounds(b => true, out vmin, out vmax);
		return 0.5f * ((Vector3)vmin + (Vector3)vmax);
	}
	
	/// <summary>
	/// Preview platforms stand 10 cells apart in the band, so a preview keeps at most
	/// 2 * PREVIEW_HALF_SIZE + 1 = 9 cells in x and z.
	/// </summary>
	const int PREVIEW_HALF_SIZE = 4;
	
	/// <summary>
	/// The box shown as the level's preview: the blocks other than walls with one cell of margin in
	/// x and z (all blocks if there are only walls), cut to 9 cells around its centre in x and z,
	/// and in y from the lowest to the highest block inside that. Empty model: both zero.
	/// </summary>
	public void LocatePreviewBounds(out Vector3Int vmin, out Vector3Int vmax) {
		if(GetBounds(b => !(b is Wall), out vmin, out vmax)) {
			vmin -= new Vector3Int(1, 0, 1);
			vmax += new Vector3Int(1, 0, 1);
		} else if(!GetBounds(b => true, out vmin, out vmax))
			return;
		
		var center = Vector3Int.FloorToInt(0.5f * ((Vector3)vmin + (Vector3)vmax));
		var half = new Vector3Int(PREVIEW_HALF_SIZE, 0, PREVIEW_HALF_SIZE);
		var xz_min = Vector3Int.Max(vmin, center - half);
		var xz_max = Vector3Int.Min(vmax, center + half);
		
		if(GetBounds(b => b.position.x >= xz_min.x && b.position.x <= xz_max.x &&
		                  b.position.z >= xz_min.z && b.position.z <= xz_max.z, out var ymin, out var ymax)) {
			vmin.y = ymin.y;
			vmax.y = ymax.y;
		}
		vmin = new Vector3Int(xz_min.x, vmin.y, xz_min.z);
		vmax = new Vector3Int(xz_max.x, vmax.y, xz_max.z);
	}
}}
