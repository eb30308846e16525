/*
 * These tests check solution editing in two ways. Most facts run the game through GameRun with a
 * text script of frame waits, head and controller poses, button presses and UI clicks. They then
 * decode the saved solution file with Blocks and SolvedCycles. Script fragments are built by Tool,
 * Drag and Click and appended after OPEN. Slot1 prepares a data folder so a run can start from
 * known blocks instead of an empty slot. The last facts drive Model directly to pin down
 * serialization, the union with the level and the modified state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace NanIndustryVR.Tests
{
    /* Editing a solution (placing, removing, moving, selecting, undo), its slot files and their saving. */
    public class EditingTests
    {
        // Gazes at "First Steps" in the Intro band and opens its slot 1.
        const string OPEN = "frames 30\nhead 0 1.6 0 30 0 0\nframes 5\ndown 0 trigger\nframes 3\nup 0 trigger\nframes 30\n" +
                            "click Save 1\nframes 120\n";
        /// <summary>
        /// Slot 1's file; the other slots of the same level differ only in the ".sN" part, as the
        /// Job4 assertions show.
        /// </summary>
        const string SOLUTION = "Solutions/C-CKWECZAUBSL.s1.jsl";
        /// <summary>
        /// Hand positions for Tool: releasing the touchpad with the right hand there picks that
        /// menu entry.
        /// </summary>
        const string CONVEYOR = "0.044 1.28 0.37", SELECT = "0.28 1.2 0.396", UNDO = "0.432 1.2 0.351",
                     REDO = "-0.029 1.12 0.337", BACK_TO_INTRO = "0.2 1.12 0.4";
        // Within 3 s of an undo the menu opens with undo under the hand.
        const string UNDO_AGAIN = "ctrl 1 0.2 1.2 0.4\nframes 2\ndown 1 touchpad\nframes 30\nup 1 touchpad\nframes 30\n";

        /// <summary>
        /// Opens the menu at a fixed hand position, holds the touchpad for 30 frames, moves the
        /// hand onto the entry and releases there. The final 30 frames give the choice time to take
        /// effect before the next step.
        /// </summary>
        static string Tool(string xyz)
        {
            return "ctrl 1 0.2 1.2 0.4\nframes 2\ndown 1 touchpad\nframes 30\nctrl 1 " + xyz + "\nframes 10\nup 1 touchpad\nframes 30\n";
        }

        // Presses the right trigger at cell `from` (hand turned by `yaw`), drags to `to`, releases.
        static string Drag(string from, string to, int yaw = 0, string to_yaw = null)
        {
            // Each pose line ends in "0 yaw 0". When to_yaw is null, the second pose has no turn
            // at all. For example, Drag("0 0 0", "0 1 1", 0, "90") gives "ctrl 1 cell 0 0 0 0 0 0"
            // and then "ctrl 1 cell 0 1 1 0 90 0".
            return "ctrl 1 cell " + from + " 0 " + yaw + " 0\nframes 5\ndown 1 trigger\nframes 5\nctrl 1 cell " + to +
                   (to_yaw != null ? " 0 " + to_yaw + " 0" : "") + "\nframes 10\nup 1 trigger\nframes 30\n";
        }

        static string Click(string cell, int yaw = 0)
        {
            // A press and release on the same cell, so the editor sees a drag of length zero.
            return Drag(cell, cell, yaw);
        }

        // A data folder whose slot 1 of First Steps holds conveyors (rotation 43) at these cells.
        static string Slot1(int solved_cycles, params int[] cells)
        {
            // cells is read as x,y,z triples; a length that is not a multiple of 3 makes cells[i +
            // 2] throw.
            var blocks = new List<int>();
            for (int i = 0; i < cells.Length; i += 3)
                blocks.AddRange(new[] { 0x2B0001, cells[i], cells[i + 1], cells[i + 2] });
            // Each call gets its own data folder, so runs don't share solution files.
            string dir = GameRun.NewDataDir();
            Directory.CreateDirectory(Path.Combine(dir, "Solutions"));
            File.WriteAllText(Path.Combine(dir, SOLUTION), "{\"min_input_steps\":4,\"solved_cycles\":" + solved_cycles +
                              ",\"blocks\":[" + string.Join(",", blocks) + "]}");
            return dir;
        }

        // The blocks of a solution file, each as "tag/rotation (x,y,z)", in the file's order.
        static string Blocks(GameRun run, string file = SOLUTION)
        {
            // The blocks array holds four ints per block: the packed code, then x, y and z.
            var b = JsonDocument.Parse(run.ReadFile(file)).RootElement.GetProperty("blocks").EnumerateArray()
                                .Select(e => e.GetInt32()).ToArray();
            // (short) keeps only the low 16 bits as the tag, and >> 16 & 0xFF takes the rotation.
            // Any trailing ints short of a full four are dropped by b.Length / 4.
            return string.Join(" ", Enumerable.Range(0, b.Length / 4).Select(i =>
                (short)b[4 * i] + "/" + ((b[4 * i] >> 16) & 0xFF) + " (" + b[4 * i + 1] + "," + b[4 * i + 2] + "," + b[4 * i + 3] + ")"));
        }

        static int SolvedCycles(GameRun run, string file = SOLUTION)
        {
            return JsonDocument.Parse(run.ReadFile(file)).RootElement.GetProperty("solved_cycles").GetInt32();
        }

        [Fact]
        public void Job4_SlotCopyEraseAndUnErase()
        {
            // Slot 1 starts with one conveyor at the origin, solved in 12 cycles, so the block
            // seen in slot 2 below can only have come from slot 1.
            var run = GameRun.Run("frames 30\nhead 0 1.6 0 30 0 0\nframes 5\ndown 0 trigger\nframes 3\nup 0 trigger\nframes 30\n" +
                "click Copy 1\nframes 5\nclick Copy 1\nframes 5\nclick Copy 2\nframes 5\nlook\nclick Copy 2\nframes 5\n",
                Slot1(12, 0, 0, 0));
            Assert.Contains("un-\\nerase", run.Output);                 // slot 2 erased, with a backup
            Assert.Equal("1/43 (0,0,0)", Blocks(run, "Solutions/C-CKWECZAUBSL.s2.jsl"));
            Assert.Equal(0, SolvedCycles(run, "Solutions/C-CKWECZAUBSL.s3.jsl"));
            Assert.False(File.Exists(Path.Combine(run.DataDir, "Solutions/C-CKWECZAUBSL.s2.jsl.bak")));
        }

        [Fact]
        public void Job7_PlaceOneALineTurnedByTheHandAndTheThumbstick()
        {
            // A yaw of 90 turns the first conveyor to rotation 11, and the thumbstick ("pad 1 1
            // 0") gives the last one the same rotation. The expected string follows the file's
            // order, not the order of placing: the block at (0,0,0) was placed first but is listed
            // fourth.
            var run = GameRun.Run(OPEN + Tool(CONVEYOR) + Click("0 0 0", 90) + Drag("-1 0 0", "-1 0 2") +
                "pad 1 1 0\n" + Click("1 0 0") + "pad 1 0 0\nquit\n");
            Assert.Equal("1/43 (-1,0,0) 1/43 (-1,0,1) 1/43 (-1,0,2) 1/11 (0,0,0) 1/11 (1,0,0)", Blocks(run));
            // Only min_input_steps is checked; a fresh slot has no Slot1 data folder behind it.
            Assert.Contains("\"min_input_steps\":4,", run.ReadFile(SOLUTION));      // a new slot starts at the level's rate
        }

        [Fact]
        public void Job8_RemoveByClickAndByBoxMoveAndTurnByDragging()
        {
            // The five starting conveyors are at (0,0,0), (0,0,1) and x = -1, z = 0..2. The click
            // removes (0,0,1), the box drag removes the x = -1 line, and the last drag lifts
            // (0,0,0) to (0,1,1) while turning it 90, so 43 becomes 11 as in Job7.
            var run = GameRun.Run(OPEN + Tool(CONVEYOR) + Click("0 0 1") + Drag("-1 0 0", "-1 0 2") +
                Drag("0 0 0", "0 1 1", 0, "90") + "quit\n", Slot1(0, 0, 0, 0, 0, 0, 1, -1, 0, 0, -1, 0, 1, -1, 0, 2));
            Assert.Equal("1/11 (0,1,1)", Blocks(run));
        }

        [Fact]
        public void Job9_SelectMoveTurnAndRemoveTheSelection()
        {
            // The first drag selects the conveyors at z = 0 and 1 and the second lifts them one
            // cell. The in-place drag turns them by -90, leaving them lined up along x with
            // rotation 19. The click and touchpad press then remove the conveyor at (-1,0,2).
            var run = GameRun.Run(OPEN + Tool(SELECT) + Drag("-1 0 0", "-1 0 1") + Drag("-1 0 0", "-1 1 0") +
                Drag("-1 1 0", "-1 1 0", 0, "-90") + Click("-1 0 2") + "down 1 touchpad\nframes 5\nup 1 touchpad\nframes 30\nquit\n",
                Slot1(0, -1, 0, 0, -1, 0, 1, -1, 0, 2));
            Assert.Equal("1/19 (-2,1,0) 1/19 (-1,1,0)", Blocks(run));
        }

        // A selection dragged away and back to its place stays selected, so removing it removes it.
        [Fact]
        public void Job9_ASelectionDraggedBackToItsPlaceStaysSelected()
        {
            // The pair goes up to y = 1 and back to y = 0 within one trigger press, so the
            // touchpad press still removes both of them.
            var run = GameRun.Run(OPEN + Tool(SELECT) + Drag("-1 0 0", "-1 0 1") + "ctrl 1 cell -1 0 0 0 0 0\nframes 5\n" +
                "down 1 trigger\nframes 5\nctrl 1 cell -1 1 0\nframes 10\nctrl 1 cell -1 0 0\nframes 10\nup 1 trigger\nframes 30\n" +
                "down 1 touchpad\nframes 5\nup 1 touchpad\nframes 30\nquit\n", Slot1(0, -1, 0, 0, -1, 0, 1, -1, 0, 2));
            Assert.Equal("1/43 (-1,0,2)", Blocks(run));
        }

        [Fact]
        public void Job10_UndoAndRedo()
        {
            // Two conveyors are placed and both are undone, the second undo through UNDO_AGAIN.
            // The 200 frames (over 3 s at the 60 frames a second implied by Job16) let the undo
            // shortcut lapse, so the menu opens normally for REDO. One redo brings back only the
            // first conveyor.
            var run = GameRun.Run(OPEN + Tool(CONVEYOR) + Click("0 0 0") + Click("0 0 1") + Tool(UNDO) + UNDO_AGAIN +
                "frames 200\n" + Tool(REDO) + "quit\n");
            Assert.Equal("1/43 (0,0,0)", Blocks(run));
        }

        // Two edits 20 s apart, then both undone 10 s later: the file differs from the level as loaded
        // only if the autosave at 30 s wrote it; leaving the level then saves the undone state.
        [Fact]
        public void Job16_SavesEvery30sAndBeforeLeavingTheLevel()
        {
            // The loaded slot is solved in 12 cycles. Twenty seconds pass between the clicks and
            // ten more before the undos, so the 30 s autosave falls while three blocks are down.
            var run = GameRun.Run(OPEN + Tool(CONVEYOR) + Click("0 0 1") + "frames 1200\n" + Click("0 0 2") + "frames 600\n" +
                Tool(UNDO) + UNDO_AGAIN + "frames 200\n" + Tool(BACK_TO_INTRO) +
                "frames 60\ndown 0 trigger\nframes 3\nup 0 trigger\nframes 30\nlook\n", Slot1(12, 0, 0, 0));
            // The blocks match the loaded ones again, so the lost solved mark can only come from
            // the autosave having written the edited state.
            Assert.Contains("In-Progress</b>\\n1 blocks", run.Output);   // no longer solved
            Assert.Equal("1/43 (0,0,0)", Blocks(run));
        }

        /* ---- Model's rules ---- */

        static IEnumerable<RotationInt> Rotations()
        {
            // Each pair of step directions at right angles gives one rotation. The fact below
            // needs at least 17 of them, one per block, or rotations[i] throws.
            foreach (var f in UnitVector3Int.steps)
                foreach (var r in UnitVector3Int.steps)
                    if (UnitVector3Int.Dot(f, r) == 0)
                        yield return new RotationInt(f, r);
        }

        [Fact]
        public void EveryBlockKindComesBackFromItsFileAsItWent()
        {
            var blocks = new BaseBlock[] {
                new Wall { kind = 3 }, new PlatformBlock(), new ConveyorBlock(), new WelderBlock(), new SensorBlock(),
                new ConduitBlock(), new PusherBlock(), new BlockerBlock(), new EvisceratorBlock(), new InputConveyorBlock(),
                new OutputNumberBlock { output_index = 2 }, new RotatorBlock(), new ArrowBlock(), new ArrowStopBlock(),
                new MillerBlock(), new ProductBlock { kind = 5 }, new ProductBlock { kind = 40 } };
            // Kind 40 has no prefab among these 6 products: its tag is kind 12's, its own kind must come back.
            var game_prefabs = SceneLoader.game_prefabs;
            // The prefabs are swapped for an instance with 6 empty product definitions and
            // restored in the finally, so other tests see the real ones even if serializing
            // throws.
            SceneLoader.game_prefabs = ScriptableObject.CreateInstance<GamePrefabs>();
            SceneLoader.game_prefabs.products = new ProductDefinition[6];
            var model = new Model();
            var rotations = Rotations().ToArray();
            for (int i = 0; i < blocks.Length; i++) {
                // (i - 8, -i, 2i) differs for each i, from (-8,0,0) at i = 0 to (8,-16,32) at i =
                // 16, so no block takes another's cell.
                blocks[i].position = new Vector3Int(i - 8, -i, 2 * i);
                blocks[i].rotation = rotations[i];
                model.AddBlock(blocks[i]);
            }
            var file = new Level.SolutionFile();
            var loaded = new Model();
            try {
                model.Serialize(file, true);
                // The round trip goes through JSON text, as a saved file would, not only through
                // the in-memory SolutionFile.
                loaded.Deserialize(JsonUtility.FromJson<Level.SolutionFile>(JsonUtility.ToJson(file)));
            } finally { SceneLoader.game_prefabs = game_prefabs; }

            // An equal count means no block was dropped or merged on loading.
            Assert.Equal(blocks.Length, loaded.blocks.Count);
            foreach (var b in blocks) {
                var c = loaded.blocks[b.position];
                Assert.Equal(b.GetType(), c.GetType());
                Assert.Equal(b.rotation, c.rotation);
                Assert.Equal(b.Tag, c.Tag);
            }
            Assert.Equal(3, ((Wall)loaded.blocks[blocks[0].position]).kind);
            Assert.Equal(2, ((OutputNumberBlock)loaded.blocks[blocks[10].position]).output_index);
            Assert.Equal(5, ((ProductBlock)loaded.blocks[blocks[15].position]).kind);
            Assert.Equal(40, ((ProductBlock)loaded.blocks[blocks[16].position]).kind);
        }

        [Fact]
        public void UnionLocksTheLevelsBlocksOutsideTheEditor()
        {
            var level = new Model();
            level.AddBlock(new Wall { position = new Vector3Int(0, -1, 0) });
            var solution = new Model();
            solution.AddBlock(new ConveyorBlock { position = new Vector3Int(0, -1, 0) });
            solution.AddBlock(new ConveyorBlock { position = new Vector3Int(0, 0, 0) });

            // With true, the level's Wall keeps the cell both models fill, so the union holds that
            // wall plus the conveyor at the origin.
            var played = Model.MakeUnion(level, solution, true);
            Assert.IsType<Wall>(played.blocks[new Vector3Int(0, -1, 0)]);
            Assert.Equal(2, played.blocks.Count);
            // With false, the solution's conveyor wins the shared cell instead.
            Assert.IsType<ConveyorBlock>(Model.MakeUnion(level, solution, false).blocks[new Vector3Int(0, -1, 0)]);
        }

        [Fact]
        public void ModifiedTellsWhetherTheResultsChanged()
        {
            var model = new Model();
            // One conveyor at the origin with rotation 43; a freshly loaded model counts as
            // unmodified.
            model.Deserialize(new Level.SolutionFile { min_input_steps = 4, blocks = new[] { 0x2B0001, 0, 0, 0 } });
            Assert.Equal(Model.Modified.False, model.modified);

            var block = model.blocks[Vector3Int.zero];
            model.RemoveBlock(Vector3Int.zero);
            Assert.Equal(Model.Modified.True, model.modified);
            // Going back to False shows that modified follows whether the content differs from
            // what was loaded, not whether an edit happened.
            model.AddBlock(block);                                          // put back: nothing to save
            Assert.Equal(Model.Modified.False, model.modified);

            model.ChangeMinInputSteps(4, false);                            // the same rate
            Assert.Equal(Model.Modified.False, model.modified);
            model.Modify(true);
            // With the rate unchanged, Modify(true) only reaches SolutionsRemainValid.
            Assert.Equal(Model.Modified.SolutionsRemainValid, model.modified);
            // A new rate of 2 makes the change a real one, which the next Modify(true) must not
            // soften.
            model.ChangeMinInputSteps(2, false);
            model.Modify(true);                                             // never downgrades
            Assert.Equal(Model.Modified.True, model.modified);

            // Resets the state to False whatever it was, as after a save.
            model.MarkNoLongerModified();
            Assert.Equal(Model.Modified.False, model.modified);
        }
    }
}
