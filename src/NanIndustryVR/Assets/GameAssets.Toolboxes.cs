using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ETouchpadHighlight = NanIndustryVR.CustomizeController.ETouchpadHighlight;

namespace NanIndustryVR
{
    /// <summary>
    /// The three toolboxes: the player's tools, the run speeds and the level editor's tools.
    /// </summary>
    public static partial class GameAssets
    {
        /// <summary>
        /// Entries are laid out on a grid, SPACING apart, around the centre where the hand is when
        /// the menu opens; that cell stays empty. ToolSelectionUI bends the rows onto its curve.
        /// </summary>
        const float SPACING = 0.08f;
        const float TOOL_SIZE = 0.04f;
        static readonly Color HINT_TOOL = new Color(0.1f, 0.1f, 0.1f, 0.8f);
        static readonly Color HINT_COMMAND = new Color(0.1f, 0.2f, 0.4f, 0.8f);

        /// <summary>
        /// The blocks the player places, in toolbox order. A tool can be hidden by a level when
        /// Level.HiddenBlocks names its tag.
        /// </summary>
        static readonly int[] PLAYER_BLOCKS = {
            PlatformBlock.TAG, ConveyorBlock.TAG, WelderBlock.TAG, SensorBlock.TAG, ConduitBlock.TAG,
            PusherBlock.TAG, BlockerBlock.TAG, EvisceratorBlock.TAG, RotatorBlock.TAG, MillerBlock.TAG,
        };

        /// <summary>
        /// The run speeds in cycles per second; pause is 0, a negative speed rewinds and -42 stops
        /// the run. CmdPlay starts at INITIAL_SPEED.
        /// </summary>
        static readonly (string name, float speed, ETouchpadHighlight icon)[] SPEEDS = {
            ("rewind", -4, ETouchpadHighlight.Rewind), ("pause", 0, ETouchpadHighlight.Pause),
            ("play", 1, ETouchpadHighlight.Play), ("fast", 4, ETouchpadHighlight.Fast),
            ("faster", 16, ETouchpadHighlight.Faster), ("stop", -42, ETouchpadHighlight.Stop),
        };
        const int INITIAL_SPEED = 2;

        class ToolboxBuilder
        {
            internal GameObject root;
            internal ToolSelectionUI ui;
            int columns, rows, count;

            internal ToolboxBuilder(string name, int columns, int tool_count)
            {
                this.columns = columns;
                rows = (tool_count + columns) / columns;
                if (rows % 2 == 0)
                    rows++;
                root = Prefab(name);
                ui = Add<ToolSelectionUI>(root);

                var hint = Node(root.transform, "textHint");
                var canvas = Canvas(hint.transform, "Canvas");
                canvas.transform.localPosition = new Vector3(0, 0.035f, 0);
                Add<Image>(Node(canvas, "Image", Vector3.zero, true));
                AddText(canvas, "Text", Vector3.zero);
                ui.textHint = hint;
            }

            /// <summary>
            /// The next entry, with its GrayTool and a child that shows it.
            /// </summary>
            internal GameObject Tool(string tool_name, bool is_command, Mesh mesh, Material mat)
            {
                int slot = count++;
                if (slot >= rows * columns / 2)
                    slot++;     // the centre
                var pos = new Vector3((slot % columns - (columns - 1) / 2) * SPACING,
                                      ((rows - 1) / 2 - slot / columns) * SPACING, 0);
                var go = Node(root, "tool " + tool_name, pos);
                go.transform.localScale = Vector3.one * TOOL_SIZE;
                var gray_tool = Add<GrayTool>(go);
                gray_tool.toolName = tool_name;
                gray_tool.isCommand = is_command;
                gray_tool.textHintColor = is_command ? HINT_COMMAND : HINT_TOOL;
                Model(go.transform, "model", mesh, mat);
                return go;
            }

            internal T Command<T>(string tool_name) where T : Component
            {
                return Add<T>(Tool(tool_name, true, Mesh("icon " + tool_name), Mat("icon " + tool_name, HINT_COMMAND)));
            }

            internal T_Block Block(string tool_name, int tag, bool can_disable, Mesh mesh, Material mat)
            {
                var t = Add<T_Block>(Tool(tool_name, false, mesh, mat));
                t.blockTag = tag;
                t.toolCanDisable = can_disable;
                return t;
            }

            internal void BlockTags(IEnumerable<int> tags, bool can_disable)
            {
                foreach (int tag in tags)
                    Block(BLOCK_NAMES[tag], tag, can_disable && Enum.IsDefined(typeof(Level.HiddenBlocks), 1 << tag),
                          block_meshes[tag], block_materials[tag]);
            }

            internal void Select()
            {
                Add<T_Select>(Tool("select", false, Mesh("icon select"), Mat("icon select", HINT_TOOL)));
            }

            internal void UndoRedo()
            {
                Command<CmdUndo>("undo");
                Command<CmdUndo>("redo").isRedo = true;
            }

            /// <summary>
            /// The tool used when a hand holds none: pointing at a block removes or moves it. It is
            /// no menu entry, so it stays inactive.
            /// </summary>
            internal void EmptyTool()
            {
                var go = Node(root.transform, "empty tool");
                Add<GrayTool>(go);
                var t = Add<T_Block>(go);
                t.blockTag = T_Block.EMPTY_BLOCK_TAG;
                go.SetActive(false);
                ui.emptyTool = t;
            }
        }

        static ToolSelectionUI CreatePlayerToolbox()
        {
            var b = new ToolboxBuilder("tool selection", 7, PLAYER_BLOCKS.Length + 7);
            b.BlockTags(PLAYER_BLOCKS, true);
            b.Select();
            b.Command<CmdPlay>("play").speedItem = INITIAL_SPEED;
            b.UndoRedo();
            InputRate(b);
            b.Command<CmdLevelEditor>("level editor");
            b.Command<CmdBackToIntro>("back to intro");
            b.EmptyTool();
            return b.ui;
        }

        /// <summary>
        /// The input rate picker: a column of numbers 1 to 20 scrolled by the hand's height, of
        /// which only the template "1" is built here.
        /// </summary>
        static void InputRate(ToolboxBuilder b)
        {
            var cmd = b.Command<CmdSelectSpeed>("input rate");
            var canvas = Canvas(cmd.transform, "Canvas");
            canvas.transform.localScale = Vector3.one * 0.02f;
            var content = Node(canvas, "Content", Vector3.zero, true);
            var item = AddText(content, "1", Vector3.zero);
            item.text = "1";
            cmd.canvasTransform = (RectTransform)canvas.transform;
            cmd.contentTransform = (RectTransform)content.transform;
        }

        static ToolSelectionUI CreateSpeedToolbox()
        {
            var b = new ToolboxBuilder("speed selection", SPEEDS.Length + 1, SPEEDS.Length);
            foreach (var s in SPEEDS)
            {
                var cmd = b.Command<CmdSpeed>(s.name);
                cmd.selectGameSpeed = s.speed;
                cmd.touchpadIcon = s.icon;
            }
            return b.ui;
        }

        /// <summary>
        /// The editor places the walls, inputs, outputs and products of a level as well as every
        /// block; none of its tools can be hidden.
        /// </summary>
        static ToolSelectionUI CreateEditorToolbox()
        {
            var b = new ToolboxBuilder("world editor", 9, WALL_KINDS + PRODUCT_COUNT + PLAYER_BLOCKS.Length + 8);
            for (int k = 0; k < WALL_KINDS; k++)
                b.Block("wall " + k, new Wall { kind = (byte)k }.Tag, false, Mesh("wall " + k), prefabs.wallMaterials[k]);
            b.Block("input", InputConveyorBlock.TAG, false, block_meshes[InputConveyorBlock.TAG], block_materials[InputConveyorBlock.TAG]);
            b.Block("output", OutputNumberBlock.TAG, false, block_meshes[OutputNumberBlock.TAG], block_materials[OutputNumberBlock.TAG]);
            for (int k = 0; k < PRODUCT_COUNT; k++)
            {
                var product = prefabs.products[k].prefab;
                b.Block(product.name, new ProductBlock { kind = (byte)k }.Tag, false,
                        product.GetComponent<MeshFilter>().sharedMesh, product.GetComponent<MeshRenderer>().sharedMaterial);
            }
            b.BlockTags(PLAYER_BLOCKS, false);
            b.Select();
            b.UndoRedo();
            b.Command<CmdSettings>("settings");
            b.Command<CmdPlayLevel>("play level");
            b.Command<CmdBackToIntro>("back to intro");
            b.EmptyTool();
            return b.ui;
        }
    }
}
