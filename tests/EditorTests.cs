/*
 * Drives the game host with scripts of controller, gaze and UI commands to make a custom level,
 * save it, play it and change its settings, then checks the printed `look` dumps and the JSON
 * files left in the run's data folder. Pick and Place build the script text for choosing a tool
 * from a menu and clicking a cell, using the menu coordinates in the constants; NEW_LEVEL and
 * OPEN_FIRST bring a run into a level. Custom, Json and Blocks read back the one custom level file
 * and flatten its block array into strings that can be compared. Looks splits the output at each
 * dump marker, so looks[i] runs from the i-th `look` to the next one and also holds messages
 * printed after that dump, while looks[0] is everything printed before the first.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;
using static NanIndustryVR.Tests.GameRun;

namespace NanIndustryVR.Tests
{
    /* The level editor, the level settings and the tutorial hints, from the Intro scene. */
    public class EditorTests
    {
        // Opens the tool menu with controller 0 at (0, 1.5, 0.5), points at a tool (its place in the menu
        // opened there, as `look` prints it), optionally looks, and releases.
        static string Pick(string tool_xyz, bool look = false)
        {
            // The touchpad is held while the controller moves from the fixed opening point to the
            // tool, so every tool coordinate is absolute for a menu opened there; releasing picks
            // it. The optional `look` comes before the release so the dump still shows the open
            // menu, which Job20's looks[4] needs.
            return "ctrl 0 0 1.5 0.5 0 0 0\nframes 2\ndown 0 touchpad\nframes 3\nctrl 0 " + tool_xyz +
                   "\nframes 5\n" + (look ? "look\n" : "") + "up 0 touchpad\nframes 3\n";
        }

        // Clicks at a cell of the level (turned by yaw): places the tool's block, or removes the block there.
        static string Place(string cell, int yaw = 0)
        {
            // The cell form of `ctrl` puts controller 0 at a level cell with rotation (0, yaw, 0),
            // and one trigger press and release acts once; for example Place("0 0 -1", 90) writes
            // "ctrl 0 cell 0 0 -1 0 90 0".
            return "ctrl 0 cell " + cell + " 0 " + yaw + " 0\nframes 3\ndown 0 trigger\nframes 3\nup 0 trigger\nframes 3\n";
        }

        // the editor's menu
        const string WALL = "-0.299 1.66 0.401", INPUT = "0 1.66 0.5", OUTPUT = "0.08 1.66 0.494",
                     PRODUCT0 = "0.157 1.66 0.475", CONVEYOR = "-0.157 1.5 0.475", SETTINGS = "0.157 1.42 0.475",
                     PLAY_LEVEL = "0.231 1.42 0.443";
        // the player's menu
        const string P_CONVEYOR = "-0.157 1.58 0.475", P_LEVEL_EDITOR = "-0.08 1.42 0.494";

        /// <summary>
        /// Waits for the Intro, clicks the new level button, then allows 120 frames for the editor
        /// to come up before the next command.
        /// </summary>
        const string NEW_LEVEL = "frames 30\nclick New Level Button\nframes 120\n";
        // gazes at the band's first level and opens its first slot (in Custom: the editor)
        const string OPEN_FIRST = "head 0 1.6 0 30 0 0\nframes 5\ndown 0 trigger\nframes 3\nup 0 trigger\nframes 10\n" +
                                  "click Save 1\nframes 120\n";

        /// <summary>
        /// Single throws unless CustomLevels holds exactly one file, so every caller also checks
        /// that only one level, or only its backup, is left.
        /// </summary>
        static string Custom(string dir)
        {
            return Directory.GetFiles(Path.Combine(dir, "CustomLevels")).Single();
        }

        /// <summary>
        /// Returns the root of a parsed document, so callers read properties straight from the
        /// top-level object.
        /// </summary>
        static JsonElement Json(string path)
        {
            return JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        }

        // the blocks of a level or solution file as "tag x y z", without the floor (y -1)
        static string[] Blocks(JsonElement file)
        {
            // The array is flat groups of four ints: a tag word, then x, y and z; b.Length / 4
            // drops an incomplete last group.
            var b = file.GetProperty("blocks").EnumerateArray().Select(e => e.GetInt32()).ToArray();
            // Groups with y below 0 are the floor and are skipped. The tag word is masked to its
            // low 16 bits and cast to short, so a low half of 0xFFFF prints as -1, giving strings
            // such as "-1 0 0 1" for a block with that tag at (0, 0, 1).
            return Enumerable.Range(0, b.Length / 4).Where(i => b[4 * i + 2] >= 0)
                .Select(i => (short)(b[4 * i] & 0xFFFF) + " " + b[4 * i + 1] + " " + b[4 * i + 2] + " " + b[4 * i + 3]).ToArray();
        }

        [Fact]
        public void Job19_NewLevelIsEditedSavedAndPlayedWithThePlayersOwnBlocks()
        {
            // Clicking (0 0 0) a second time removes the first wall, so the saved level keeps only
            // the wall at (0 0 1). After PLAY_LEVEL the player's own menu is used, so the conveyor
            // at (0 0 2) goes into the solution and not into the level.
            var run = GameRun.Run(NEW_LEVEL + "look\n" + Pick(WALL) + Place("0 0 0") + Place("0 0 1") + Place("0 0 0") +
                                  Pick(INPUT) + Place("1 0 0") + Pick(PRODUCT0) + Place("1 1 0") +
                                  Pick(OUTPUT) + Place("2 0 0") + Pick(CONVEYOR) + Place("3 0 0") +
                                  Pick(PLAY_LEVEL) + "frames 30\n" + Pick(P_CONVEYOR, true) + Place("0 0 2") +
                                  Pick(P_LEVEL_EDITOR) + "frames 120\nlook\n" + Pick(PLAY_LEVEL) + "frames 120\nlook\n");
            // looks[1] is the fresh editor, [2] the player's open menu, [3] the editor after
            // playing, [4] the level played a second time.
            var looks = Looks(run);
            Assert.Contains("\nworld editor\n", looks[1]);
            Assert.Contains("\ntool selection\n", looks[2]);
            Assert.Contains("\"level editor\"", looks[2]);
            Assert.Contains("\nworld editor\n", looks[3]);
            Assert.Contains("DrawMeshInstanced conveyor submesh 0 material conveyor count 1 ", looks[3]);  // the level's only
            Assert.Contains("\ntool selection\n", looks[4]);
            // The level's conveyor plus the player's one, brought back from its solution when the
            // level is played again.
            Assert.Contains("DrawMeshInstanced conveyor submesh 0 material conveyor count 2 ", looks[4]);
            var level = Json(Custom(run.DataDir));
            Assert.Equal("Custom", level.GetProperty("category").GetString());
            // In the order they were placed, with the removed wall absent and the floor dropped by
            // Blocks.
            Assert.Equal(new[] { "-1 0 0 1", "10 1 0 0", "127 1 1 0", "23 2 0 0", "1 3 0 0" }, Blocks(level));
            var codename = level.GetProperty("codename").GetString();
            // The solution is named after the level's codename, with .s1 for the first slot, and
            // holds only the player's block.
            Assert.Equal(new[] { "1 0 0 2" }, Blocks(Json(Path.Combine(run.DataDir, "Solutions", codename + ".s1.jsl"))));
        }

        [Fact]
        public void Job20_SettingsChangeTitleAuthorRateHiddenBlocksSkyAndDeleteTheLevel()
        {
            // Controller 1 grips at one point and moves 0.1 in x and y before letting go, which
            // moves the world, so the test can tell whether the settings panel keeps the world
            // where it was.
            const string MOVE_WORLD = "ctrl 1 0.3 1.2 0.3\ndown 1 grip\nframes 5\nctrl 1 0.4 1.3 0.3\nframes 5\nup 1 grip\nframes 120\n";
            // The first Settings visit sets title, author, minimum input steps 7, a hidden
            // conveyor tool and the Night sky, then clicks Done. The second visit turns Confirm on
            // before Delete.
            var run = GameRun.Run(NEW_LEVEL + Pick(WALL) + Place("0 0 0") + MOVE_WORLD + "look\n" + Pick(SETTINGS) +
                                  "frames 10\ntype Field Title My Level\ntype Field Author Ann\nslide Slider MinInputSteps 7\n" +
                                  "toggle Toggle Conveyor off\ntoggle Sky Night on\nframes 10\nlook\nclick Done Button\nframes 30\nlook\n" +
                                  Pick(PLAY_LEVEL) + "frames 30\n" + Pick(P_CONVEYOR, true) + Pick(P_LEVEL_EDITOR) + "frames 30\n" +
                                  Pick(SETTINGS) + "frames 10\ntoggle Toggle Confirm on\nclick Delete Button\nframes 60\nlook\n");
            var looks = Looks(run);
            Assert.Contains("scene loaded: Bkgnd Night", looks[1]);
            Assert.Contains("Field Title [field \"My Level\"]", looks[2]);        // the panel, reopened under the new sky
            Assert.Contains("Sky Night [toggle on]", looks[2]);
            Assert.Contains("\nworld editor\n", looks[3]);                         // closed: back in the editor, where it was
            // The `world:` line is cut out of the first dump and must match the one taken after
            // Done, and it must not be (0, 1.1, 0).
            string world = looks[1].Split("\nworld: ")[1].Split('\n')[0];
            Assert.Equal(world, looks[3].Split("\nworld: ")[1].Split('\n')[0]);
            Assert.DoesNotContain("(0, 1.1, 0)", world);
            // The hidden tool is still listed in the player's menu but carries a missing tool
            // model.
            Assert.Contains("  tool conveyor\n    model\n    missing tool(Clone)", looks[4]);
            Assert.Contains("level platforms band", looks[5]);                    // deleted: back to the Intro
            // The author is also stored in Local.jsl, apart from the level file.
            Assert.Contains("Ann", File.ReadAllText(Path.Combine(run.DataDir, "Local.jsl")));
            var level = Json(Custom(run.DataDir));                                // only the backup is left
            // Only a .jlv.bak remains, and it still holds the values saved by Done.
            Assert.EndsWith(".jlv.bak", Custom(run.DataDir));
            Assert.Equal("My Level", level.GetProperty("title").GetString());
            Assert.Equal("Ann", level.GetProperty("author").GetString());
            Assert.Equal(7, level.GetProperty("min_input_steps").GetInt32());
            Assert.Equal(2, level.GetProperty("hidden_blocks").GetInt32());
            Assert.Equal("Night", level.GetProperty("background").GetString());
        }

        /* the rules the jobs rest on */

        [Fact]
        public void HintsTellAWrongTurnAndStayOffOnceTheLevelHasASavedSolution()
        {
            const string P_BACK_TO_INTRO = "0 1.42 0.5";
            // The conveyor is put in the cell of the first hint but turned 90 degrees, which must
            // raise hint 21 and not hint 7. Going back to the Intro and opening the same slot
            // again brings back the saved conveyor, and neither the reopened level nor a picked
            // conveyor may show hints.
            var run = GameRun.Run("frames 30\n" + OPEN_FIRST + Pick(P_CONVEYOR) + Place("0 0 -1", 90) + "look\n" +
                                  Pick(P_BACK_TO_INTRO) + "frames 60\n" + OPEN_FIRST + "look\n" + Pick(P_CONVEYOR) + "frames 3\nlook\n");
            var looks = Looks(run);
            Assert.Contains("tutorial 21(Clone)", looks[1]);
            Assert.DoesNotContain("tutorial 7(Clone)", looks[1]);
            Assert.DoesNotContain("tutorial", looks[2]);       // reopened with its saved conveyor: no texts, no hints
            Assert.DoesNotContain("tutorial", looks[3]);
        }

        [Fact]
        public void EditingBlocksClearsSolvedMarksButSettingsKeepThemAndDeleteNeedsConfirming()
        {
            // A custom level whose only blocks are at y -1, and a first-slot solution already
            // marked with solved_cycles 12.
            string data = Data("CustomLevels/C-MINEMINEMIN.jlv", "{\"codename\":\"C-MINEMINEMIN\",\"title\":\"Mine\",\"author\":\"Bo\"," +
                               "\"category\":\"Custom\",\"min_input_steps\":4,\"background\":\"Red\",\"blocks\":[2883583,0,-1,0,2883583,1,-1,0]}",
                               "Solutions/C-MINEMINEMIN.s1.jsl", "{\"min_input_steps\":4,\"solved_cycles\":12,\"blocks\":[2818049,0,0,0]}");
            // Switching to the Custom category first makes OPEN_FIRST's gaze land on this level
            // instead of a built-in one.
            const string OPEN = "frames 30\nclick Custom\nframes 10\n" + OPEN_FIRST;
            // The title typed is only blanks, and Delete is clicked without turning Confirm on, so
            // it must be refused.
            var run = GameRun.Run(OPEN + Pick(SETTINGS) + "frames 10\ntype Field Title  \ntype Field Author Cy\n" +
                                  "click Delete Button\nclick Done Button\nframes 30\n", data);
            Assert.Contains("not clickable: Delete Button", run.Output);
            var level = Json(Path.Combine(data, "CustomLevels", "C-MINEMINEMIN.jlv"));
            Assert.Equal("Mine", level.GetProperty("title").GetString());      // a blank title is ignored
            Assert.Equal("Cy", level.GetProperty("author").GetString());
            string solution = Path.Combine(data, "Solutions", "C-MINEMINEMIN.s1.jsl");
            // Changing settings alone leaves the solved mark as it was.
            Assert.Equal(12, Json(solution).GetProperty("solved_cycles").GetInt32());
            // A second run on the same data folder places a wall at (0 0 2); changing blocks must
            // reset solved_cycles to 0 and write the wall into the level file.
            GameRun.Run(OPEN + Pick(WALL) + Place("0 0 2"), data);
            Assert.Equal(0, Json(solution).GetProperty("solved_cycles").GetInt32());
            Assert.Contains("-1 0 0 2", Blocks(Json(Path.Combine(data, "CustomLevels", "C-MINEMINEMIN.jlv"))));
        }
    }
}
