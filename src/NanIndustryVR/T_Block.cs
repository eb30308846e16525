/*
 * Places, removes, moves and rotates single grid blocks through ToolBase's hover, drag, accept and
 * cancel callbacks. On hover, the snapped cell in pd decides between removal or move (the cell is
 * occupied) and adding (the cell is free). During a drag pd2 tracks a second cell. Adding spans
 * the box between the two cells. Dragging an occupied cell with a change of cell or rotation
 * removes the block through a temporary undo step and previews it at pd2. Accept reverts that step
 * and applies one final step, and cancel only reverts it.
 */
using UnityEngine;

namespace NanIndustryVR
{
	public class T_Block : ToolBase, IStartTool, IToolDisabled
	{
		/// <summary>
		/// Sentinel tag for a tool that can remove or move blocks but never add them.
		/// </summary>
		public const int EMPTY_BLOCK_TAG = -9999;

		public int blockTag;
		public bool toolCanDisable;


		PositionDetector pd = new PositionDetector();
		PositionDetector pd2 = new PositionDetector();

		bool removal;
		UndoStep moving_undo;
		T_Block moving_t_block;
		JoyState moving_joystick;
		RotationInt moving_base_rotation;
		BaseBlock initial_block;
		Quaternion initial_inverse_rotation;

		private class PosRot
		{
			internal Vector3 pos;
			internal Quaternion rot;
			internal float time = float.NegativeInfinity;
		}
		PosRot[] pos_rot_by_controller;

		void Awake()
		{
			// Only tools without a tool prefab initialize from their block tag.
			if (GetComponent<GrayTool>().toolPrefab == null && blockTag != EMPTY_BLOCK_TAG)
				InitializeFromBlockType(blockTag);
		}

		public void StartTool()
		{
			if (ToolDisabled())
			{
				foreach (var render in GetComponentsInChildren<Renderer>())
					render.enabled = false;

				var missing = Instantiate(SceneLoader.game_prefabs.missingToolPrefab, transform);
				missing.localPosition = Vector3.zero;
				missing.localRotation = Quaternion.identity;
			}
		}

		public bool ToolDisabled()
		{
			// hidden_blocks is a bit mask indexed by tag; for example, tag 3 is hidden when bit
			// value 8 (1 << 3) is set.
			return toolCanDisable && (World.level_file.hidden_blocks & (1 << blockTag)) != 0;
		}

		public override void HandleClickToolBoxButton()
		{
			pd.Reset();
			pos_rot_by_controller = null;
		}


		static bool CanEdit(Vector3Int position)
		{
			BaseBlock base_block;
			// A cell is editable when the base model has no block there or its block is marked
			// removed.
			return !World.model_base.blocks.TryGetValue(position, out base_block) || base_block.IsRemoved;
		}

		UnitVector3Int GetSymmetryAxis()
		{
			switch (blockTag)
			{
				case 1:
				case 25:
				case 30:
					return UnitVector3Int.zero;     // all symmetric
				case 2:
				case 10:
				case 23:
					return UnitVector3Int.up;       // horizontal symmetric
				default:
					return UnitVector3Int.forward;  // vertical symmetric
			}
		}

		static Vector2 GetJoystickPosition(BaroqueUI.Controller ctrl)
		{
			var tp = ctrl.touchpadPosition;
			// Damps the weaker touchpad axis to a fifth, so a diagonal push acts mainly along one
			// axis: (0.3, 0.9) becomes (0.06, 0.9).
			if (Mathf.Abs(tp.x) < Mathf.Abs(tp.y))
				tp.x *= 0.2f;
			else
				tp.y *= 0.2f;
			return tp;
		}

		static Quaternion TransformRotation(Quaternion rot, Vector2 tp, UnitVector3Int axis)
		{
			// tp.y tilts up to 90 degrees about local x. tp.x then turns up to 90 degrees about
			// local y when the block is vertical, otherwise about local z.
			rot *= Quaternion.Euler(90 * tp.y, 0, 0);

			bool vertical;
			if (UnitVector3Int.Dot(axis, UnitVector3Int.forward) != 0)
				vertical = true;
			else if (UnitVector3Int.Dot(axis, UnitVector3Int.up) != 0)
				vertical = false;
			else
			{
				// With a zero axis, the block counts as vertical when its up vector is closer to
				// the world vertical than to the horizontal plane.
				var dir = rot * Vector3.up;
				vertical = dir.x * dir.x + dir.z * dir.z < dir.y * dir.y;
			}

			return vertical
				? rot * Quaternion.Euler(0, 90 * tp.x, 0)
				: rot * Quaternion.Euler(0, 0, -90 * tp.x);
		}

		Quaternion GetRotWithJoystick(BaroqueUI.Controller ctrl)
		{
			var rot0 = GetRot(ctrl);
			var tp = GetJoystickPosition(ctrl);
			var axis = GetSymmetryAxis();
			return TransformRotation(rot0, tp, axis);
		}

		protected override bool HandleHover(BaroqueUI.Controller ctrl)
		{
			moving_undo = null;
			moving_t_block = null;

			var pos = GetPos(ctrl);
			var rot = GetRotWithJoystick(ctrl);

			pd.UpdatePosition(pos, rot);
			pd2.Reset();

			if (!World.IsInLevelEditor && !CanEdit(pd.Position))
			{
				return false;
			}

			var pos_rot_var = ctrl.GetAdditionalData<PosRot>(ref pos_rot_by_controller);

			removal = World.model.blocks.TryGetValue(pd.Position, out initial_block);

			if (removal)
			{
				var axis_bounds = new Bounds(pd.Position, Vector3.one);
				OverlayBoxEdges(axis_bounds, SceneLoader.game_prefabs.framePreRemovePrefab);

				// Exp of minus infinity is zero, so the next add preview ignores the stale cached
				// pose.
				pos_rot_var.time = float.NegativeInfinity;
				// Lets HandleDrag measure the controller's rotation relative to the press.
				initial_inverse_rotation = Quaternion.Inverse(GetRot(ctrl));
				moving_base_rotation = initial_block.rotation;
			}
			else if (blockTag == EMPTY_BLOCK_TAG)
			{
				return false;
			}
			else
			{
				// The preview is first pulled 65% toward the snapped cell, then low-passed against
				// the last frame. With 1/90 s between frames, Exp(-70/90) ≈ 0.46 of the old
				// position remains; after a long gap that weight is near zero.
				pos = Vector3.Lerp(pos, pd.Position, 0.65f);
				rot = Quaternion.Slerp(rot, pd.Rotation, 0.7f);

				float delta_time = Time.time - pos_rot_var.time;  // positive
				pos = Vector3.Lerp(pos, pos_rot_var.pos, Mathf.Exp(-70f * delta_time));
				rot = Quaternion.Slerp(rot, pos_rot_var.rot, Mathf.Exp(-30f * delta_time));
				pos_rot_var.time = Time.time;

				pos_rot_var.pos = pos;
				pos_rot_var.rot = rot;

				OverlayPointerFade(pos, rot);

				moving_base_rotation = RotationInt.identity;
			}
			return PressDown(ctrl);
		}

		protected override bool AlwaysStopAfterTriggerRelease()
		{
			return true;
		}

		enum JoyState
		{
			Idle, Up, Down, Left, Right
		}


		bool CanMove(bool joystick_active = false)
		{
			if (pd2.Position == pd.Position)
			{
				// In the same cell, a move counts only if the rotation changed or the joystick
				// just fired.
				return NewRotation() != initial_block.rotation || joystick_active;
			}
			else
			{
				// In a different cell, the target must be empty in the current model and editable
				// in the base.
				return !World.model.blocks.ContainsKey(pd2.Position)
					&& CanEdit(pd2.Position);
			}
		}

		RotationInt NewRotation()
		{
			// Applies the controller's rotation since the press (pd2 relative to pd) on top of the
			// block's base rotation.
			return pd2.Rotation * RotationInt.Inverse(pd.Rotation) * moving_base_rotation;
		}

		protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
		{
			SceneLoader.world.selection?.Clear();

			// The previous target is used for haptics; when pd2 is inactive, the drag has just
			// begun.
			var prev2_position = pd2.Active ? pd2.Position : pd.Position;
			var prev2_rotation = pd2.Active ? NewRotation() : (RotationInt?)null;

			var follow_rot = GetRot(follow_ctrl);
			follow_rot = pd.Rotation * initial_inverse_rotation * follow_rot;
			// Passing pd pulls the raw position 0.15 toward the start cell, so the pointer must go
			// slightly further to leave it.
			pd2.UpdatePosition(GetPos(follow_ctrl), follow_rot, pd);

			var axis_bounds = new Bounds(pd.Position, Vector3.one);

			Overlay overlay;
			if (!removal)
			{
				/* ADDING */

				if (!World.IsInLevelEditor)
				{
					// Outside the editor, the span is clamped to one axis and stops before the
					// first occupied or non-editable cell. For a drag of (3,1,0) along +x where
					// the cell two steps out is taken, steps ends at 1 and pd2 = pd + (1,0,0).
					var actual_diff = pd2.Position - pd.Position;
					var axis = (Vector3Int)UnitVector3Int.Closest(actual_diff);
					int dist = Vector3IntEx.Dot(actual_diff, axis);
					int steps;
					for (steps = 0; steps < dist; steps++)
					{
						var p = axis * (steps + 1);
						if (World.model.blocks.ContainsKey(pd.Position + p)
							|| !CanEdit(pd.Position + p))
							break;
					}
					pd2.Position = pd.Position + axis * steps;
				}

				overlay = SceneLoader.game_prefabs.frameAddPrefab;

				if (pd2.Position != prev2_position)
					follow_ctrl.HapticPulse(500);
			}
			else
			{
				/* REMOVING/MOVING */

				var jstate0 = GetJoystickPosition(follow_ctrl);
				var tp_joystick_now = Vector2.zero;
				void MoveJoystick(JoyState jstate, Vector2 newtp1)
				{
					moving_joystick = jstate;
					tp_joystick_now = newtp1;
				}
				// Edge-triggered joystick: a push past 0.75 fires one step and latches, and it
				// re-arms only after falling back inside 0.35. tp_joystick_now is therefore
				// nonzero only on the frame it fires.
				switch (moving_joystick)
				{
					case JoyState.Idle:
						if (jstate0.x > 0.75f)
							MoveJoystick(JoyState.Right, Vector2.right);
						else if (jstate0.x < -0.75f)
							MoveJoystick(JoyState.Left, Vector2.left);
						else if (jstate0.y > 0.75f)
							MoveJoystick(JoyState.Up, Vector2.up);
						else if (jstate0.y < -0.75f)
							MoveJoystick(JoyState.Down, Vector2.down);
						break;
					case JoyState.Up:
						if (jstate0.y < 0.35f)
							moving_joystick = JoyState.Idle;
						break;
					case JoyState.Down:
						if (jstate0.y > -0.35f)
							moving_joystick = JoyState.Idle;
						break;
					case JoyState.Left:
						if (jstate0.x > -0.35f)
							moving_joystick = JoyState.Idle;
						break;
					case JoyState.Right:
						if (jstate0.x < 0.35f)
							moving_joystick = JoyState.Idle;
						break;
				}

				if (!CanMove(tp_joystick_now != Vector2.zero))
				{
					// Before any move the remove frame is shown; once moving but blocked, the
					// block previews back at its original cell.
					if (moving_undo == null)
					{
						overlay = SceneLoader.game_prefabs.frameRemovePrefab;
					}
					else
					{
						moving_t_block.OverlayPointerFade(pd.Position, initial_block.rotation);
						overlay = null;
					}
				}
				else
				{
					if (moving_undo == null)
					{
						if (SceneLoader.tsel_ui == null)
							return;     // can occur if destroying T_Block ModelElems in the ToolBox
						var initial_tag = initial_block.Tag;
						moving_t_block = null;
						// The toolbox tool with the block's tag draws the preview; the last match
						// wins, and with no match the move does not start.
						foreach (var tprefab in SceneLoader.tsel_ui.GetToolsOfType<T_Block>())
							if (tprefab.blockTag == initial_tag)
								moving_t_block = tprefab;
						if (moving_t_block == null)
							return;

						var undo_step = new UndoStep();
						undo_step.RemoveBlock(pd.Position);
						// The block is removed at once through a recorded step so the world stops
						// showing it; HandleCancel and HandleAccept revert this step.
						moving_undo = World.ApplyForwardStep(undo_step);
					}

					if (tp_joystick_now != Vector2.zero)
					{
						var axis_rel = moving_t_block.GetSymmetryAxis();
						axis_rel = RotationInt.Inverse(pd.Rotation) * moving_base_rotation * axis_rel;

						var new_rot = TransformRotation(pd2.Rotation, tp_joystick_now, axis_rel);
						var rot_rel = RotationInt.Inverse(pd2.Rotation) * RotationInt.RoundToInt(new_rot);
						// Folds the joystick turn into the base rotation so that NewRotation
						// becomes pd2 * rot_rel * inverse(pd) * old base.
						var new_base_rotation = pd.Rotation * rot_rel * RotationInt.Inverse(pd.Rotation) * moving_base_rotation;

						moving_base_rotation = new_base_rotation;
					}

					moving_t_block.OverlayPointerFade(pd2.Position, NewRotation());
					overlay = null;
				}

				bool position_changed = pd2.Position != prev2_position;
				bool rotation_changed = prev2_rotation.HasValue && prev2_rotation.Value != NewRotation();
				if (position_changed || rotation_changed)
					follow_ctrl.HapticPulse(500);
			}

			if (overlay != null)
			{
				axis_bounds.Encapsulate(new Bounds(pd2.Position, Vector3.one));
				OverlayBoxEdges(axis_bounds, overlay);
			}
		}

		protected override void HandleCancel()
		{
			if (moving_undo != null)
			{
				CmdUndo.CancelLastStep(moving_undo);
				moving_undo = null;
				World.ReloadWorld();
			}
		}

		protected override void HandleAccept()
		{
			bool was_moving = moving_undo != null;
			// The temporary move step is reverted first, so the final step is built against the
			// unmoved model.
			HandleCancel();

			if (!pd.Active || !pd2.Active)
				return;

			var min = Vector3Int.Min(pd.Position, pd2.Position);
			var max = Vector3Int.Max(pd.Position, pd2.Position);
			var undo_step = new UndoStep();

			if (removal)
			{
				if (!was_moving)
				{
					foreach (var position in World.model.blocks.Keys)
					{
						if (position.IsBetweenMinMax(min, max))
							undo_step.RemoveBlock(position);
					}
					PlayAtBlock("Remove Block", pd2.Position);
				}
				else if (moving_t_block != null && CanMove())
				{
					// A move becomes one step: remove the block at pd, then add a duplicate at pd2
					// with the new rotation.
					var newblock = initial_block.Dup1();
					newblock.position = pd2.Position;
					newblock.rotation = NewRotation();
					undo_step.RemoveBlock(pd.Position);
					undo_step.AddBlock(newblock);

					PlayAtBlock("Set Selection", pd2.Position);
				}
				else
					return;
			}
			else
			{
				if (blockTag == EMPTY_BLOCK_TAG)
					return;

				PlayAtBlock("Place Block", pd2.Position);

				foreach (var position in Vector3IntEx.BetweenMinMax(min, max))
				{
					// Every editable cell of the box gets a new block with pd's rotation.
					if (CanEdit(position))
					{
						var newblock = Model.DeserializeBlock(blockTag);
						newblock.position = position;
						newblock.rotation = pd.Rotation;
						undo_step.RemoveBlock(position);
						undo_step.AddBlock(newblock);
					}
				}
			}

			World.ApplyForwardStep(undo_step);

			Tutorial.MaybeStartTutorial(Tutorial.EContext.PlaceBlock);
		}
	}
}
