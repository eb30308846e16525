/*
 * A hover-driven scroll list for choosing MinInputSteps from 1 to 20. Start clones the template
 * text for 2 to 20, each 60 units below the last. HoverReset records the rest height, Hover maps
 * the controller's height to a scroll offset and a hovered number, and Execute applies that number
 * as an undoable step.
 */
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;

namespace NanIndustryVR
{
    public class CmdSelectSpeed : MonoBehaviour, IExecuteCmd, IHoverCmd
    {
        public RectTransform canvasTransform;
        public RectTransform contentTransform;
        /// <summary>
        /// Local y at the first HoverReset; SetContentPosition reads it, so HoverReset must run
        /// before Hover.
        /// </summary>
        float? initial_y;
        int hover_number;
        const int LAST_NUMBER = 20;

        void Start()
        {
            var txt_template_item = contentTransform.GetComponentInChildren<Text>();
            for (var n = 2; n <= LAST_NUMBER; n++)
            {
                var txt_item = Instantiate(txt_template_item, contentTransform);
                txt_item.gameObject.name = txt_item.text = n.ToString();
                var t_item = txt_item.transform as RectTransform;
                t_item.localPosition = t_item.localPosition - new Vector3(0, 60 * (n-1), 0);
            }
        }

        public void HoverReset()
        {
            if (initial_y == null)
                initial_y = transform.localPosition.y;
            SetContentPosition(initial_y.Value);
            hover_number = 0;
        }

        public void Hover(Controller ctrl)
        {
            var hover_pos = transform.parent.InverseTransformPoint(ctrl.position);
            hover_number = SetContentPosition(hover_pos.y);
        }

        int SetContentPosition(float delta_y)
        {
            var chosen_number = World.model.MinInputSteps;
            const float ROW_HEIGHT = 60;

            var actual_scale = canvasTransform.localScale.y * transform.localScale.y;

            // With no offset, the current value's row is centred; e.g. MinInputSteps 3 gives
            // content_y 120 and hover_number 3.
            var content_y = ROW_HEIGHT * (chosen_number-1) - (delta_y - initial_y.Value) / actual_scale;
            content_y = Mathf.Clamp(content_y, 0, ROW_HEIGHT * (LAST_NUMBER - 1));
            var hover_number = Mathf.RoundToInt(content_y / ROW_HEIGHT) + 1;
            // Snaps halfway toward the nearest row: e.g. content_y 100 rounds to number 3 (row
            // 120) and becomes 110.
            content_y = Mathf.Lerp(content_y, ROW_HEIGHT * (hover_number - 1), 0.5f);

            // The handle and its GrayTool position move opposite to the content scroll, scaled
            // back to local units.
            delta_y = ROW_HEIGHT * (chosen_number-1) - content_y;
            delta_y = delta_y * actual_scale + initial_y.Value;

            var pos = transform.localPosition;
            pos.y = delta_y;
            transform.localPosition = pos;
            var gray_tool = GetComponent<GrayTool>();
            pos = gray_tool.tool_xyz;
            pos.y = delta_y;
            gray_tool.tool_xyz = pos;

            pos = contentTransform.localPosition;
            pos.y = content_y;
            contentTransform.localPosition = pos;
            return hover_number;
        }

        public void Execute(Controller ctrl)
        {
            // hover_number is 0 after HoverReset, so a click without hovering changes nothing.
            if (hover_number > 0)
            {
                var undo = new UndoStep();
                undo.ChangeMinInputSteps(hover_number);
                World.ApplyForwardStep(undo);
            }
        }
    }
}
