/*
 * Moves one step between the two stacks of World.undo_redo. Execute pops from the undo stack, or
 * the redo stack when isRedo is set, applies it to World.model, pushes the returned step onto the
 * other stack and reloads the world. CancelLastStep lets a tool revert its own temporary step.
 */
using UnityEngine;
using System.Collections.Generic;

namespace NanIndustryVR
{
	public class CmdUndo : MonoBehaviour, IExecuteCmd, IOptionalTool
	{
		public bool isRedo;


		Stack<UndoStep> GetStack()
		{
			if (!isRedo)
				return World.undo_redo.undos;
			else
				return World.undo_redo.redos;
		}

		Stack<UndoStep> GetOppositeStack()
		{
			if (!isRedo)
				return World.undo_redo.redos;
			else
				return World.undo_redo.undos;
		}


		public void Execute(BaroqueUI.Controller ctrl)
		{
			var tsel_ui = SceneLoader.tsel_ui;
			if (tsel_ui != null)
			{
				// Records the tool's position and a deadline three seconds ahead on the
				// tool-selection UI, when one exists.
				tsel_ui.modifiedInitialShift = transform.localPosition;
				tsel_ui.modifiedShiftTimeout = Time.time + 3;
			}

			var my_stack = GetStack();
			if (my_stack.Count > 0)
			{
				var step = my_stack.Pop().Apply(World.model);
				GetOppositeStack().Push(step);
				World.ReloadWorld();
			}
		}

		public static void CancelLastStep(UndoStep if_equal_to)
		{
			if (if_equal_to != null)
			{
				var undos = World.undo_redo.undos;
				// Reverts only when the given step is still on top; its inverse is dropped, so
				// nothing reaches the redo stack and the world is not reloaded here.
				if (undos.Count > 0 && undos.Peek() == if_equal_to)
				{
					undos.Pop().Apply(World.model);
					return;
				}
				Debug.LogWarning("CancelLastStep: not the last step");
			}
		}

		public bool ShowTool()
		{
			return GetStack().Count > 0;
		}
	}
}
