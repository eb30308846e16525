/*
 * An UndoStep records block removals, block additions and a change of minimum input steps. Apply
 * performs them on a model and returns the inverse step, so applying the result restores the
 * model. UndoRedo only holds the undo and redo stacks of such steps.
 */
using NanIndustryVR;
using System.Collections.Generic;
using UnityEngine;

namespace NanIndustryVR
{
    public class UndoStep
    {
        List<Vector3Int> removed;
        List<BaseBlock> added;
        /// <summary>
        /// 0 means no change.
        /// </summary>
        int min_input_steps;

        public void AddBlock(BaseBlock b)
        {
            if (added == null)
                added = new List<BaseBlock>();
            added.Add(b);
        }

        public void RemoveBlock(Vector3Int position)
        {
            if (removed == null)
                removed = new List<Vector3Int>();
            removed.Add(position);
        }

        public void ChangeMinInputSteps(int n)
        {
            min_input_steps = n;
        }

        public UndoStep Apply(Model model)
        {
            var s = new UndoStep();
            // Removals run before additions, and positions holding no block are skipped, so the
            // inverse re-adds only blocks that existed.
            if (removed != null)
            foreach(var pos in removed)
            {
                BaseBlock b;
                if (model.blocks.TryGetValue(pos, out b))
                {
                    model.RemoveBlock(pos);
                    s.AddBlock(b);
                }
            }
            if (added != null)
            foreach(var b in added)
            {
                model.AddBlock(b);
                s.RemoveBlock(b.position);
            }
            if (min_input_steps != 0)
            {
                // The inverse records the old value before it is replaced.
                s.ChangeMinInputSteps(model.MinInputSteps);
                model.ChangeMinInputSteps(min_input_steps, false);
            }
            return s;
        }
    }

    public class UndoRedo
    {
        public Stack<UndoStep> undos = new Stack<UndoStep>();
        public Stack<UndoStep> redos = new Stack<UndoStep>();
    }
}
