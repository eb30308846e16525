using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NanIndustryVR {
public partial class Model {
	/// <summary>
	/// The first Geometry of this model, before any cycle. Walls go into walls. Products define
	/// the inputs and outputs: a product, with the products joined to it by faces, standing on
	/// an input conveyor is an input's product, one standing on an output counter an output's
	/// product (numbered from 1 in position order, the counters below showing that number); any
	/// other product is a block. Every other block is copied into a Block of a body made of the
	/// blocks joined by faces that both attach; a body holding an always-fixed block or attached
	/// to a wall is fixed (no group), the others get a group each. Each pusher and blocker gets
	/// its extension, retracted in its cell, in a group of its own with what is attached to its
	/// front. Runs on a background thread: it reads only the model and touches no engine object.
	/// </summary>
	public Geometry BuildInitialGeometry() {
		var geom = new Geometry();
		var cells = blocks.Where(kv => !kv.Value.IsRemoved)
			.OrderBy(kv => kv.Key.x).ThenBy(kv => kv.Key.y).ThenBy(kv => kv.Key.z).ToList();
		
		var settings = geom.settings;
		GetBounds(b => true, out settings.model_bounds_min, out settings.model_bounds_max);
		
		/* walls, products, and copies of the other blocks */
		T Copy<T>(BaseBlock b) where T : BaseBlock {
			var copy = (T)b.Dup1();
			copy.position = b.position;
			copy.rotation = b.rotation;
			return copy;
		}
		var products = new Dictionary<Vector3Int, BaseBlock>();
		var by_pos = new Dictionary<Vector3Int, Block>();
		var list = new List<Block>();
		foreach(var kv in cells) {
			var b = kv.Value;
			if(b is Wall)
				geom.AddWall(Copy<Wall>(b));
			else if(b is ProductBlock)
				products.Add(kv.Key, b);
			else {
				var b1 = Copy<Block>(b);
				by_pos.Add(kv.Key, b1);
				list.Add(b1);
			}
		}
		
		/* inputs and outputs */
		ProductBlock CopyProduct(Vector3Int pos) {
			return Copy<ProductBlock>(products[pos]);
		}
		var inputs = new List<FixedGeometrySettings.Input>();
		var outputs = new List<FixedGeometrySettings.Output>();
		var seen = new HashSet<Vector3Int>();
		foreach(var kv in cells) {
			if(!(kv.Value is ProductBlock) || !seen.Add(kv.Key)) continue;
			var shape = new List<Vector3Int>();
			var pending = new Stack<Vector3Int>();
			pending.Push(kv.Key);
			while(pending.Count > 0) {
				var pos = pending.Pop();
				shape.Add(pos);
				foreach(var step in UnitVector3Int.steps)
					if(products.ContainsKey(pos + step) && seen.Add(pos + step))
						pending.Push(pos + step);
			}
			bool OnTopOf<T>(out List<T> below) where T : Block {
				below = new List<T>();
				foreach(var pos in shape) {
					Block b;
					foreach(var step in UnitVector3Int.steps)
						if(by_pos.TryGetValue(pos + step, out b) && b is T && b.rotation.up == -step)
							below.Add((T)b);
				}
				return below.Count > 0;
			}
			List<InputConveyorBlock> input_conveyors;
			List<OutputNumberBlock> counters;
			if(OnTopOf(out input_conveyors)) {
				var group = new Group();    // not one of ordered_groups: a new body at each spawn
				var product = shape.Select(CopyProduct).ToArray();
				foreach(var p in product) p.group = group;
				inputs.Add(new FixedGeometrySettings.Input {
					input_product = product,
					step = 1,
					denominator = Math.Max(1, MinInputSteps),
				});
			} else if(OnTopOf(out counters)) {
				int output_index = outputs.Count + 1;
				foreach(var counter in counters) counter.output_index = output_index;
				outputs.Add(new FixedGeometrySettings.Output {
					output_product = shape.Select(CopyProduct).ToArray(),
					output_index = output_index,
				});
			} else {
				foreach(var pos in shape) {
					var p = CopyProduct(pos);
					by_pos.Add(pos, p);
					list.Add(p);
				}
			}
		}
		settings.inputs = inputs.ToArray();
		settings.outputs = outputs.ToArray();
		geom.current_output_tags = new int[1 + outputs.Count];
		for(int i=0; i<geom.current_output_tags.Length; i++)
			geom.current_output_tags[i] = OutputNumberBlock.TAG10;
		
		/* the extensions of pushers and blockers, retracted */
		int count_blocks = list.Count;
		for(int i=0; i<count_blocks; i++) {
			var pusher = list[i] as PusherBlock;
			if(pusher == null) continue;
			var ext = pusher is BlockerBlock ? new BlockerExtensionBlock() : new PusherExtensionBlock();
			ext.position = pusher.position;
			ext.rotation = pusher.rotation;
			list.Add(ext);
		}
		
		/* bodies: blocks joined by faces that both attach */
		var index = new Dictionary<Block, int>();
		for(int i=0; i<list.Count; i++) index.Add(list[i], i);
		var parent = Enumerable.Range(0, list.Count).ToArray();
		int Find(int i) {
			while(parent[i] != i) i = parent[i] = parent[parent[i]];
			return i;
		}
		var is_fixed = new bool[list.Count];
		for(int i=0; i<list.Count; i++) {
			var b = list[i];
			if(b.IsAlwaysFixed) is_fixed[i] = true;
			foreach(var step in UnitVector3Int.steps) {
				if(!b.BuildAttachedToNeighbor(step)) continue;
				if(geom.walls.ContainsKey(b.position + step)) {
					is_fixed[i] = true;
					continue;
				}
				// an extension in its pusher's cell is reached only from its own front
				Block nb;
				if(by_pos.TryGetValue(b.position + step, out nb) && nb.BuildAttachedToNeighbor(-step))
					parent[Find(i)] = Find(index[nb]);
			}
		}
		for(int i=0; i<list.Count; i++)
			if(is_fixed[i]) is_fixed[Find(i)] = true;
		var groups = new Dictionary<int, Group>();
		foreach(var b in list) {
			int root = Find(index[b]);
			if(!is_fixed[root]) {
				Group group;
				if(!groups.TryGetValue(root, out group))
					groups.Add(root, group = geom.NewGroup());
				b.group = group;
			}
			geom.AddBlock(b);
		}
		
		geom.UpdateInitialWeldMesh();
		return geom;
	}
}}
