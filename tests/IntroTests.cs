/*
 * Runs the host from the Intro scene and checks the band of levels: categories and their levels
 * with solved marks, the slot buttons and the stats of a selected level, scrolling, opening a
 * slot, tutorial texts, screenshots of custom levels, the order and version of the level store,
 * and what the share dialog offers. Helpers write custom level and store JSON as text, which Data
 * puts into a fresh data folder before the run; PICK and PICK_SECOND gaze at the band's first or
 * second place and click. One test starts a local workshop server and posts a score first so that
 * the stats have a best to show. The last test drives PanelStats directly, without the host.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static NanIndustryVR.Tests.GameRun;

namespace NanIndustryVR.Tests
{
    /* The Intro scene: the band of levels by category, picking a level and its slots, opening one. */
    public class IntroTests
    {
        // Gazes at the band's first place (x 0) and clicks it with the right trigger.
        const string PICK = "head 0 1.0 0\nframes 5\ndown 1 trigger\nframes 2\nup 1 trigger\nframes 30\n";
        /// <summary>
        /// Same as PICK, half a metre further along x, which is one place on the band.
        /// </summary>
        const string PICK_SECOND = "head 0.5 1.0 0\nframes 5\ndown 1 trigger\nframes 2\nup 1 trigger\nframes 30\n";
        /// <summary>
        /// Two groups of four in blocks and solved_cycles 20, which become "20 cycles, 2 blocks" on
        /// the slot and the "you" values of the stats.
        /// </summary>
        const string SOLVED = "{\"min_input_steps\":4,\"solved_cycles\":20,\"blocks\":[2818048,0,0,0,2818048,1,0,0]}";

        /// <summary>
        /// title_sort decides where a custom level sits on the band; the share test gives 1 and 2
        /// so that PICK and PICK_SECOND select known levels.
        /// </summary>
        static string Custom(string codename, string title, int title_sort)
        {
            return "{\"codename\":\"" + codename + "\",\"title\":\"" + title + "\",\"author\":\"me\",\"category\":\"Custom\"," +
                   "\"title_sort\":" + title_sort + ",\"background\":\"Red\",\"min_input_steps\":4,\"blocks\":[2818048,0,0,0]}";
        }

        /// <summary>
        /// A Levels.jlv text; the older-version test expects a version below 1.0.9q to be replaced
        /// by the built-in levels.
        /// </summary>
        static string Store(string version, params string[] levels)
        {
            return "{\"version\":\"" + version + "\",\"latest_revision\":0,\"levels\":[" + string.Join(",", levels) + "]}";
        }

        /// <summary>
        /// cat_sort orders the categories, and title_sort orders the levels within one category.
        /// </summary>
        static string StoreLevel(string codename, string title, string category, int cat_sort, int title_sort)
        {
            return "{\"codename\":\"" + codename + "\",\"title\":\"" + title + "\",\"author\":\"x\",\"category\":\"" + category +
                   "\",\"cat_sort\":" + cat_sort + ",\"title_sort\":" + title_sort + ",\"background\":\"Red\",\"blocks\":[2818048,0,0,0]}";
        }

        [Fact]
        public void Job2_CategoriesShowTheirLevelsWithSolvedMarksAndPreviews()
        {
            // No Levels.jlv is given, so the built-in levels show, and the solution for
            // C-CKWECZAUBSL puts the ✓ on First Steps.
            var run = GameRun.Run("frames 10\nlook\nclick Custom\nframes 3\nlook\n",
                Data("Solutions/C-CKWECZAUBSL.s1.jsl", SOLVED, "CustomLevels/C-MINEMINEMIN.jlv", Custom("C-MINEMINEMIN", "Mine", 5)));
            var looks = Looks(run);
            // The category being shown has its button disabled.
            Assert.Contains("Tutorial [button, disabled]", looks[1]);
            Assert.Contains("\"✓\tFirst Steps\t\"", looks[1]);
            Assert.Contains("\"\tOne Turn\t\"", looks[1]);
            // Two input conveyors in the Tutorial previews and none in Custom, so the previews
            // follow the chosen category.
            Assert.Contains("DrawMeshInstanced input conveyor submesh 0 material input conveyor count 2", looks[1]);
            Assert.Contains("Custom [button, disabled]", looks[2]);
            Assert.Contains("\"\tMine\t\"", looks[2]);
            Assert.DoesNotContain("First Steps", looks[2]);
            Assert.DoesNotContain("input conveyor", looks[2]);
        }

        [Fact]
        public async Task Job3_GazeAndTriggerSelectALevelShowingSlotsAndStatsAndTheBandScrolls()
        {
            using (var server = new WorkshopServer())
            using (var http = new HttpClient())
            {
                // The posted score is 16 cycles and 3 blocks, which show up as the "best" values
                // beside the player's 20 and 2.
                var score = "{\"codename\":\"C-CKWECZAUBSL\",\"ident\":\"aaaaaaaaaaaaaaaa\",\"ncycles\":16,\"nblocks\":3}";
                var answer = await http.PostAsync(server.Url + "score", new StringContent(score));
                Assert.StartsWith("OK:", await answer.Content.ReadAsStringAsync());
                var wait = new StringBuilder();
                // Ten waits of 600 frames run before the first pick, while the host has the
                // server's URL.
                for (int i = 0; i < 10; i++) wait.Append("frames 600\n");
                // The solution is in slot 2, so Save 1 offers a new solution and Save 2 shows the
                // solved text. `pad 1 1 0` pushes controller 1's stick to scroll. The trigger is
                // then held while the gaze moves from x 0 to 0.5, which drags the band by that
                // half metre, from -0.6 back to -0.1.
                var run = GameRun.Run(wait + PICK + "look\npad 1 1 0\nframes 30\npad 1 0 0\nframes 1\nlook\n" +
                    "down 1 trigger\nframes 2\nhead 0.5 1.0 0\nframes 5\nup 1 trigger\nframes 30\nlook\n",
                    Data("Solutions/C-CKWECZAUBSL.s2.jsl", SOLVED), server.Url);
                var looks = Looks(run);
                Assert.Contains("Title \"First Steps\"\n    Save 1 [button]\n      Text \"<b>Start New Solution</b>\"\n" +
                                "    Save 2 [button]\n      Text \"<b>Solved</b>\\n20 cycles, 2 blocks\"", looks[1]);
                Assert.Contains("Save 3 [button]", looks[1]);
                Assert.Contains("<b>Cycles</b>   you: 20, best: 16", looks[1]);
                Assert.Contains("<b>Blocks</b>   you: 2, best: 3", looks[1]);
                // the thumbstick scrolls the band to its end, one place (half a metre) left
                Assert.Contains("input conveyor count 2 first at (-0.6, 0.9, 1.2)", looks[2]);
                // a gaze drag on the second level brings the band back, and selects that level
                Assert.Contains("input conveyor count 2 first at (-0.1, 0.9, 1.2)", looks[3]);
                Assert.Contains("Title \"One Turn\"", looks[3]);
            }
        }

        [Fact]
        public void Job5_ASlotOpensTheLevelZoomingInWithItsToolbox()
        {
            // Slot 2 is clicked. The first dump is taken 10 frames later, midway through the zoom,
            // and the second after the touchpad has opened the toolbox.
            var run = GameRun.Run("frames 10\n" + PICK + "click Save 2\nframes 10\nlook\nframes 100\ndown 1 touchpad\nframes 30\nlook\n");
            var looks = Looks(run);
            Assert.Contains("sound: Load Level", run.Output);
            Assert.Contains("scene loaded: Bkgnd Red", run.Output);
            // half-way the world is between the band's preview and the level's scale
            Assert.Matches(@"world: position .* scale \(0\.0[5-9]\d*, ", looks[1]);
            // Once the zoom ends, the world sits at the level's scale of 0.1.
            Assert.Contains("world: position (0, 1, -0.1) rotation (0, 0, 0) scale (0.1, 0.1, 0.1)", looks[2]);
            // the toolbox of First Steps: conveyors, and welders hidden
            Assert.Contains("tool conveyor \"conveyor\" at", looks[2]);
            // A hidden tool is still listed, but with a missing tool model in place of its own.
            Assert.Contains("  tool welder\n    model\n    missing tool(Clone)", looks[2]);
        }

        [Fact]
        public void Job18_TheTutorialLevelsShowTheirTexts()
        {
            // First Steps: its opening texts, then with the conveyor tool (picked from the toolbox) the
            // hint to place the first conveyor, then the second one once the first is right, then the next
            // once the second is placed turned
            var first = GameRun.Run("frames 10\n" + PICK + "click Save 1\nframes 120\nlook\ndown 1 touchpad\nframes 30\n" +
                "ctrl 1 0.052 1.28 0.24\nframes 5\nup 1 touchpad\nframes 5\nlook\n" +
                "ctrl 1 cell 0 0 -1\nframes 5\ndown 1 trigger\nframes 3\nup 1 trigger\nframes 10\nlook\n" +
                "ctrl 1 cell 0 0 2 0 90 0\nframes 5\ndown 1 trigger\nframes 3\nup 1 trigger\nframes 10\nlook\n");
            // The second level's first slot shows its own texts 10 and 18, and none of the First
            // Steps texts.
            var second = GameRun.Run("frames 10\n" + PICK_SECOND + "click Save 1\nframes 120\nlook\n");
            var looks = Looks(first);
            Assert.Contains("tutorial 0(Clone)", looks[1]);
            Assert.Contains("tutorial 1(Clone)", looks[1]);
            Assert.Contains("tutorial 16(Clone)", looks[1]);
            // With the conveyor tool picked, hint 7 replaces the opening texts.
            Assert.Contains("tutorial 7(Clone)", looks[2]);
            Assert.DoesNotContain("tutorial 0(Clone)", looks[2]);
            Assert.Contains("tutorial 8(Clone)", looks[3]);
            // The turned conveyor at (0 0 2) moves the hint on from 8 to 9.
            Assert.Contains("tutorial 9(Clone)", looks[4]);
            Assert.DoesNotContain("tutorial 8(Clone)", looks[4]);
            Assert.Contains("tutorial 10(Clone)", second.Output);
            Assert.Contains("tutorial 18(Clone)", second.Output);
            Assert.DoesNotContain("tutorial 0(Clone)", second.Output);
        }

        [Fact]
        public void Job22_ACustomLevelShownOnTheBandGetsAPngScreenshot()
        {
            var run = GameRun.Run("frames 10\nclick Custom\nframes 5\n",
                Data("CustomLevels/C-MINEMINEMIN.jlv", Custom("C-MINEMINEMIN", "Mine", 5)));
            // Showing the Custom band is enough to write the screenshot beside the level's .jlv
            // file.
            var png = File.ReadAllBytes(Path.Combine(run.DataDir, "CustomLevels/C-MINEMINEMIN.png"));
            // These are the first four bytes of the PNG file signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        }

        [Fact]
        public void TheStoreOrdersCategoriesByCatSortThenWorkshopAndCustomAndLevelsByTitleSort()
        {
            // The categories get cat_sort 5, 1 and 0, yet the order expected is Sooner, Later,
            // then Workshop and Custom last, even though Workshop has the lowest cat_sort.
            var run = GameRun.Run("frames 10\nlook\n", Data("Levels.jlv", Store("1.0.9q",
                StoreLevel("C-1", "Later One", "Later", 5, 1), StoreLevel("C-2", "Bravo", "Sooner", 1, 2),
                StoreLevel("C-3", "Shared", "Workshop", 0, 0), StoreLevel("C-4", "Alpha", "Sooner", 1, 1))));
            string look = Looks(run)[1];
            // The first category is shown at the start, so only Sooner's levels appear, Alpha
            // (title_sort 1) before Bravo (2); neither Later One nor the built-in First Steps may
            // appear.
            Assert.Matches(@"(?s)level categories\n  Sooner \[button, disabled\].*\n  Later \[button\].*\n  Workshop \[button\].*\n  Custom \[button\]", look);
            Assert.Matches(@"(?s)Alpha.*Bravo", look);
            Assert.DoesNotContain("Later One", look);
            Assert.DoesNotContain("First Steps", look);
        }

        [Fact]
        public void AStoreOfAnOlderVersionIsReplacedByTheBuiltInLevels()
        {
            // 1.0.8 is older than the built-in 1.0.9q, so the file is rewritten with the built-in
            // levels and that version.
            var run = GameRun.Run("frames 10\nlook\n", Data("Levels.jlv", Store("1.0.8", StoreLevel("C-1", "Old Level", "Tutorial", 1, 1))));
            Assert.Contains("First Steps", run.Output);
            Assert.DoesNotContain("Old Level", run.Output);
            Assert.Contains("\"version\":\"1.0.9q\"", run.ReadFile("Levels.jlv"));
        }

        [Fact]
        public void ACustomLevelIsSharedAsMineUnlessItsCodenameIsInTheStore()
        {
            // Its share dialog offers to withdraw only the one published before (in the store).
            var run = GameRun.Run("frames 10\nclick Custom\nframes 5\n" + PICK + "click Save 3\nframes 3\nlook\n" +
                                  PICK_SECOND + "click Save 3\nframes 3\nlook\n",
                Data("CustomLevels/C-PUBLISHEDAA.jlv", Custom("C-PUBLISHEDAA", "Published", 1),
                     "CustomLevels/C-MINEMINEMIN.jlv", Custom("C-MINEMINEMIN", "Mine", 2),
                     "Levels.jlv", Store("1.0.9q", StoreLevel("C-PUBLISHEDAA", "Published", "Workshop", 0, 1))));
            // looks[1] is the share dialog of Published (title_sort 1, the first place), looks[2]
            // that of Mine. Only Published's codename is in the store, so only it offers Remove.
            var looks = Looks(run);
            Assert.Contains("Title \"Published\"", looks[1]);
            Assert.Contains("Remove Button", looks[1]);
            Assert.Contains("Title \"Mine\"", looks[2]);
            Assert.Contains("Publish Button", looks[2]);
            Assert.DoesNotContain("Remove Button", looks[2]);
        }

        [Fact]
        public void PanelStatsMarksThePlayersBarAmongTheScores()
        {
            // In this string the cycle scores 10, 12 and 21 come before the ';' and one block
            // score of 5 after it, as the expected texts bear out.
            var level = new Level.LevelFile { score_stats = "10,12,21;5" };
            var panel = new GameObject("stats").AddComponent<PanelStats>();
            panel.text = panel.gameObject.AddComponent<Text>();
            // Stat 0 is cycles, with the player at 30. Rows are 4 wide from the best score: 10-13
            // holds 10 and 12 (twelve bars), 18-21 holds 21 (six bars), and the rows go on to
            // 30-33, where ◄ marks the player. All 3 scores are 30 or less.
            panel.UpdateStats(level, 0, 30);
            Assert.Equal("<b>Cycles</b>   you: 30, best: 10\n10-13 ████████████\n14-17 \n18-21 ██████\n22-25 \n26-29 \n30-33  ◄\n" +
                         "3 of 3 players did as well or better", panel.text.text);
            panel.UpdateStats(level, 1, 3);
            // Stat 1 is blocks, in rows one wide, running from the player's 3 up to the best 5.
            // The one score, 5, is above 3, hence "0 of 1".
            Assert.Equal("<b>Blocks</b>   you: 3, best: 5\n3  ◄\n4 \n5 ████████████\n0 of 1 players did as well or better", panel.text.text);
            Object.DestroyImmediate(panel.gameObject);
        }
    }
}
