/*
 * Holds one controller's tool choice: the selected tool's name, its activated ToolBase, and the
 * time each tool name was last chosen. ToolSelectionUI sets the name from the menu or from
 * auto-selection. ActivateTool then resolves the name to the matching visible GrayTool's ToolBase,
 * and DeactivateTool cancels and drops it.
 */
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;

namespace NanIndustryVR {

    public class ToolController {

        public Controller ctrl;
        public ToolBase tool;

        internal string selected_tool_name { get; private set; }

        public void Initialize(Controller ctrl) {
            this.ctrl = ctrl;
        }

        /// <summary>
        /// When several visible GrayTools share the name, an error is logged and the last one wins;
        /// no match leaves tool null.
        /// </summary>
        public void ActivateTool(GrayTool[] grayedTools) {
            tool = null;
            foreach (GrayTool gt in grayedTools)
                if (gt.toolName == selected_tool_name && gt.ShowTool()) {
                    if (tool != null)
                        Debug.LogError("duplicate GrayTool.toolName: " + selected_tool_name);
                    tool = gt.GetComponent<ToolBase>();
                }
        }
        public void DeactivateTool() {
            Cancel();
            tool = null;
        }

        public void Cancel() {
            if (tool != null) {
                tool.Cancel();
            }
        }

        public void SetSelectedTool(GrayTool gray_tool) {
            selected_tool_name = gray_tool.toolName;
            // The timestamp makes this the preferred tool for a later AutoSelectTool.
            last_selections[selected_tool_name] = Time.time;
        }
        public bool IsSelectedTool(GrayTool gray_tool) {
            return selected_tool_name == gray_tool.toolName;
        }

        private Dictionary<string, float> last_selections = new Dictionary<string, float>();

        public void AutoSelectTool(GrayTool[] grayedTools, bool deselect) {
            selected_tool_name = null;
            if (deselect) {
                foreach (GrayTool gt in grayedTools)
                    last_selections.Remove(gt.toolName);
            }
            else {
                // Picks the visible, enabled tool with the latest selection time. A miss in
                // TryGetValue leaves l at 0, so a never-chosen initiallySelected tool scores 0.
                // That beats the -1 start but loses to any recorded time; for example, A chosen at
                // 12.5 beats initially selected B. Ties keep the earlier tool.
                float maxl = -1f;
                foreach (GrayTool gt in grayedTools)
                    if (gt.ShowTool() && !gt.ToolDisabled()) {
                        float l;
                        if (last_selections.TryGetValue(gt.toolName, out l) || gt.initiallySelected) {
                            if (l > maxl) {
                                selected_tool_name = gt.toolName;
                                maxl = l;
                            }
                        }
                    }
            }
        }
    }
}
