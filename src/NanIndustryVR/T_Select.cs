/*
 * Selects blocks by dragging a box, then moves and rotates the selection by grabbing one of its
 * cells. Pressing outside the selection clears it and starts a box; pressing inside gathers the
 * selected blocks into move. Each change of cell or rotation calls TryMove, which swaps the
 * previous temporary undo step for a new one. Accept keeps the last step, and cancel moves the
 * blocks back to the origin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NanIndustryVR
{
	public class T_Select : ToolBase
	{
		PositionDetector pd = new PositionDetector();
		PositionDetector pd2 = new PositionDetector();

		List<BaseBlock> move;
		HashSet<Vector3Int> initial_blocked_positions;
		Vector3Int prev_position;
		UndoStep moving_undo;

		public override void HandleClickToolBoxButton()
		{
			pd.Reset();
		}

		protected override bool HandleHover(BaroqueUI.Controller ctrl)
		{
			var pos = GetPos(ctrl);
			pd.UpdatePosition(pos, Quaternion.identity);

			var world = SceneLoader.world;
			if (world.selection == null)
				world.selection = new HashSet<Vector3Int>();

			var prefabs = SceneLoader.game_prefabs;
			if (world.selection.Contains(pd.Position))
			{
				world.selection_mat = prefabs.selectionActiveMaterial;
			}
			else
			{
				if (world.selection_mat == null)
					world.selection_mat = prefabs.selectionNormalMaterial;
				OverlayBoxEdges(new Bounds(pd.Position, Vector3.one), prefabs.framePreSelectingPrefab);
			}

			move = null;
			initial_blocked_positions = null;
			if (PressDown(ctrl))
			{
				if (StartMovement(ctrl))
				{
					return true;
				}
			}
			return false;
		}

		static HashSet<Vector3Int> GetInitialBlockedPositions()
		{
			var result = new HashSet<Vector3Int>();
			// Cells a moved block cannot enter are non-removed base blocks plus every current
			// block; StartMovement then frees the moving blocks' own cells.
			foreach (var kv in World.model_base.blocks)
				if (!kv.Value.IsRemoved)
					result.Add(kv.Key);
			foreach (var key in World.model.blocks.Keys)
				result.Add(key);
			return result;
		}

		Quaternion initial_inverse_rotation;
		RotationInt prev_rotation;

		bool StartMovement(BaroqueUI.Controller ctrl)
		{
			var world = SceneLoader.world;
			prev_position = pd.Position;
			prev_rotation = RotationInt.identity;
			initial_inverse_rotation = Quaternion.Inverse(GetRot(ctrl));
			pd2.Reset();

			if (!world.selection.Contains(pd.Position))
			{
				world.selection.Clear();
				return true;
			}

			move = new List<BaseBlock>();
			initial_blocked_positions = GetInitialBlockedPositions();

			foreach (var position in world.selection)
			{
				BaseBlock block;
				if (World.model.blocks.TryGetValue(position, out block))
				{
					move.Add(block);
					initial_blocked_positions.Remove(position);
				}
			}
			// A selection with no current blocks makes HandleHover return false.
			return move.Count > 0;
		}

		protected override bool AlwaysStopAfterTriggerRelease()
		{
			return true;
		}

		protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
		{
			var pos = GetPos(follow_ctrl);

			var rot = GetRot(follow_ctrl) * initial_inverse_rotation;
			if (pd2.Active)
				rot = Quaternion.Lerp(rot, pd2.Rotation, 0.2f);

			pd2.UpdatePosition(pos, rot);

			var prefabs = SceneLoader.game_prefabs;

			if (move == null)
			{
				var axis_bounds = new Bounds(pd.Position, Vector3.one);
				axis_bounds.Encapsulate(new Bounds(pd2.Position, Vector3.one));
				OverlayBoxEdges(axis_bounds, prefabs.frameSelectingPrefab);

				if (pd2.Position != prev_position)
				{
					follow_ctrl.HapticPulse(500);
					prev_position = pd2.Position;
				}
			}
			else
			{
				// prev values advance even when TryMove rejects the target, so a blocked target is
				// not retried until the snapped cell or rotation changes again.
				if (pd2.Position != prev_position || pd2.Rotation != prev_rotation)
				{
					if (TryMove(pd2.Position, pd2.Rotation))
					{
						follow_ctrl.HapticPulse(500);
					}
					prev_position = pd2.Position;
					prev_rotation = pd2.Rotation;
				}

				SceneLoader.world.selection_mat = prefabs.selectionMovingMaterial;
			}
		}

		bool TryMove(Vector3Int target, RotationInt target_rotation)
		{
			Vector3Int map_position(Vector3Int old_position)
			{
				// Rotates each block's offset from the grab cell and places it at target. With
				// identity rotation, a block at pd + (1,0,0) lands at target + (1,0,0).
				return target + target_rotation * (old_position - pd.Position);
			}

			foreach (var block in move)
			{
				var pos2 = map_position(block.position);
				// One collision rejects the whole move and leaves the previous preview in place.
				if (initial_blocked_positions.Contains(pos2))
				{
					return false;
				}
			}

			// Only one temporary step sits on the undo stack at a time.
			CmdUndo.CancelLastStep(moving_undo);
			moving_undo = null;

			var new_positions = new HashSet<Vector3Int>();
			if (target != pd.Position || target_rotation != RotationInt.identity)
			{
				var undo_step = new UndoStep();
				foreach (var block in move)
				{
					undo_step.RemoveBlock(block.position);
				}
				foreach (var block in move)
				{
					var newblock = block.Dup1();
					newblock.position = map_position(block.position);
					newblock.rotation = target_rotation * block.rotation;
					new_positions.Add(newblock.position);
					undo_step.AddBlock(newblock);
				}
				// The step is applied and pushed by hand, so moving_undo is the exact entry
				// CancelLastStep later compares against.
				World.undo_redo.redos.Clear();
				moving_undo = undo_step.Apply(World.model);
				World.undo_redo.undos.Push(moving_undo);
			}
			else
			{
				// Back at the origin with no rotation, no step is kept.
				foreach (var block in move)
					new_positions.Add(block.position);
			}

			World.ReloadWorld();
			SceneLoader.world.selection = new_positions;
			return true;
		}

		protected override void HandleAccept()
		{
			if (move == null)
			{
				var world = SceneLoader.world;
				world.selection.Clear();

				var min = Vector3Int.Min(pd.Position, pd2.Position);
				var max = Vector3Int.Max(pd.Position, pd2.Position);

				foreach (var position in World.model.blocks.Keys)
				{
					if (position.IsBetweenMinMax(min, max))
						world.selection.Add(position);
				}

				if (world.selection.Count > 0)
				{
					PlayAtBlock("Set Selection", pd2.Position);
				}
			}
			else
			{
				// Clearing moving_undo turns the last preview into a normal undo entry.
				moving_undo = null;
				PlayAtBlock("Set Selection", pd2.Position);
			}
		}

		protected override void HandleCancel()
		{
			if (move != null)
			{
				// This always succeeds, because each block maps to its own cell, which
				// initial_blocked_positions excludes.
				TryMove(pd.Position, RotationInt.identity);
			}
		}

		public static void RemoveWholeSelection()
		{
			var selection = SceneLoader.world.selection;
			var undo_step = new UndoStep();
			foreach (var position in selection)
			{
				undo_step.RemoveBlock(position);
			}
			selection.Clear();
			World.ApplyForwardStep(undo_step);
		}
	}
}
