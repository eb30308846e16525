/*
 * Plays game scripts against a local WorkshopServer. Each run gets a data directory from DataWith,
 * holding a saved solution and, for custom levels, a level file. The tests then check the run's
 * output, the files it saved, and the server's store as read through Call. The network tests also
 * point the game at a port with no listener. They post levels straight to the server between two
 * runs that share one data directory, so the second run sees what changed since the first.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace NanIndustryVR.Tests
{
    /* Jobs 14 and 21, against the workshop server stand-in; then the game's network half: its error
       path, an answer that comes after its dialog closed, the store catching up with the workshop. */
    public class WorkshopTests
    {
        /// <summary>
        /// FIRST is the first level's codename, which names its solution file; MINE names the
        /// custom level that DataWith writes.
        /// </summary>
        const string FIRST = "C-CKWECZAUBSL", MINE = "C-ABCDEFGHIJK";
        // Gaze down at the band's first level and select it: its details open.
        const string SELECT = "frames 10\nhead 0 1.6 0 30 0 0\nframes 5\ndown 1 trigger\nframes 2\nup 1 trigger\nframes 10\nhead 0 1.6 0 0 0 0\n";
        // Pick Play from the tool menu; WAIT runs frames while the level plays or an answer comes.
        const string PLAY = "frames 120\nctrl 1 0.2 1.2 0.3\ndown 1 touchpad\nframes 10\nctrl 1 0.358 1.2 0.279\nframes 5\nup 1 touchpad\n";
        /// <summary>
        /// Six runs of 600 frames, 3600 in all.
        /// </summary>
        const string WAIT = "frames 600\nframes 600\nframes 600\nframes 600\nframes 600\nframes 600\n";
        /// <summary>
        /// Opens slot 3, presses Publish, waits for the server's answer and looks at the result.
        /// </summary>
        const string SHARE = "click Save 3\nframes 5\nclick Publish Button\n" + WAIT + "look\n";
        // The first level's two conveyors that solve it in 42 cycles.
        const string SOLUTION = "{\"min_input_steps\":4,SOLVED\"blocks\":[2818049,0,0,-1,720897,0,0,2]}";
        const string LEVEL = "{\"codename\":\"CODE\",\"ident\":\"IDENT\",\"title\":\"TITLE\",\"author\":\"tester\",\"category\":\"Custom\","
            + "\"version\":\"1.0.9q\",\"min_input_steps\":4,\"background\":\"Red\",\"blocks\":[720906,-1,0,-1,2818175,-1,1,-1,19595287,1,0,2]}";

        static string Level(string codename, string title = "My Level")
        {
            // Fills the three upper-case placeholders; lower-case keys such as codename and title
            // stay as they are because Replace matches case.
            return LEVEL.Replace("CODE", codename).Replace("TITLE", title).Replace("IDENT", "aaaaaaaaaaaaaaaa");
        }

        static string DataWith(string solution_of, bool solved, bool custom = false)
        {
            string dir = GameRun.NewDataDir();
            Directory.CreateDirectory(Path.Combine(dir, "Solutions"));
            // Saved under the same codename.s1.jsl name that Job17 finds after playing a level.
            File.WriteAllText(Path.Combine(dir, "Solutions", solution_of + ".s1.jsl"), SOLUTION.Replace("SOLVED", solved ? "\"solved_cycles\":42," : ""));
            if (custom) {
                Directory.CreateDirectory(Path.Combine(dir, "CustomLevels"));
                File.WriteAllText(Path.Combine(dir, "CustomLevels", MINE + ".jlv"), Level(MINE));
            }
            return dir;
        }

        /// <summary>
        /// One client serves every call; the tests block on Result instead of awaiting.
        /// </summary>
        static readonly HttpClient http = new HttpClient();

        static string Call(WorkshopServer server, string route, string json = null)
        {
            // A null json means a GET of the route, anything else a POST of it as UTF-8 JSON; the
            // body is returned whatever the status code.
            var response = json == null ? http.GetAsync(server.Url + route).Result
                : http.PostAsync(server.Url + route, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void CompletingALevelShowsTheSuccessPanelSendsTheScoreAndLeadsBackToIntro()
        {
            using var server = new WorkshopServer();
            // the level takes some 2700 frames to solve; the rest is for the background steps and the score's answer
            var run = GameRun.Run(SELECT + "click Save 1\n" + PLAY + WAIT + WAIT + "look\nclick Intro Button\nframes 60\n",
                                  DataWith(FIRST, false), server.Url);
            Assert.Contains("level success(Clone)\n  Title \"✓\tFirst Steps\t\"\n  Text \"<b>Solved!</b>\\n42 cycles, 2 blocks\"", run.Output);
            Assert.Contains("<b>Cycles</b>   you: 42, best: 42", run.Output);
            Assert.Contains("\"solved_cycles\":42", run.ReadFile("Solutions/" + FIRST + ".s1.jsl"));
            // The store records the score as codename, cycles and blocks, matching the panel's 42
            // cycles and 2 blocks.
            Assert.Contains(FIRST + ":42;2", Call(server, "store"));
            Assert.EndsWith("scene loaded: Intro\n", run.Output);
        }

        [Fact]
        public void ACustomLevelSolvedAndTitledIsSharedThenWithdrawn()
        {
            using var server = new WorkshopServer();
            // The custom level is shared from slot 3, the dialog closed and reopened, and Remove
            // pressed to withdraw it.
            var run = GameRun.Run("frames 10\nclick Custom\n" + SELECT + SHARE + "click Close Button\nframes 5\nclick Save 3\nframes 5\n"
                                  + "click Remove Button\n" + WAIT + "look\n", DataWith(MINE, true, true), server.Url);
            Assert.Equal(2, run.Output.Split("Text \"✓\"").Length - 1);
            // Publishing then withdrawing makes two revisions; the withdrawn level stays in the
            // store with an empty blocks list, the same form the last test posts to withdraw a
            // level.
            Assert.Contains("\"revision\":2,\"mod_levels\":[{\"codename\":\"" + MINE + "\",\"blocks\":[]}]", Call(server, "store"));
        }

        // The game's network half.

        [Fact]
        public void AnUnreachableServerShowsTheErrorWhenSharingAndLeavesTheGamePlayable()
        {
            // Binding port 0 lets the system choose a free port; stopping the listener right away
            // leaves nothing there, so the game's requests cannot connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            var run = GameRun.Run("frames 10\nclick Custom\n" + SELECT + SHARE + "click Close Button\nframes 5\nclick Save 2\nframes 60\nlook\n",
                                  DataWith(MINE, true, true), url);
            // The share fails with the error text, yet slot 2 still opens the level scene and its
            // world.
            Assert.Contains("Text \"Error: the workshop server can't be reached", run.Output);
            Assert.Contains("scene loaded: Bkgnd Red\n", run.Output);
            Assert.Contains("\nWorld(Clone)\n", run.Output);
        }

        [Fact]
        public void ClosingTheSharingDialogBeforeTheAnswerStillSharesTheLevel()
        {
            using var server = new WorkshopServer();
            // Close follows Publish with no frames between, so the answer arrives after the dialog
            // is gone.
            var run = GameRun.Run("frames 10\nclick Custom\n" + SELECT + "click Save 3\nframes 5\nclick Publish Button\nclick Close Button\n"
                                  + WAIT + "click Save 3\nframes 5\nlook\n", DataWith(MINE, true, true), server.Url);
            Assert.DoesNotContain("Exception", run.Output);
            // Reopening slot 3 after the wait offers Remove, which shows the level was shared.
            Assert.Contains("Remove Button [button]", run.Output);
        }

        [Fact]
        public void TheStoreCatchesUpWithLevelsPublishedAndWithdrawnSinceItsRevision()
        {
            using var server = new WorkshopServer();
            Call(server, "level", Level("C-SHAREDLEVEL", "Shared One"));
            const string SHOW = WAIT + "click Workshop\nframes 30\nlook\n";
            // The first run's data directory is reused by the second, so the store revision kept
            // in Levels.jlv carries across.
            var run = GameRun.Run(SHOW, null, server.Url);
            Assert.Contains("Text \"\tShared One\t\"", run.Output);
            // An empty blocks list for the same codename and ident withdraws the first level; with
            // the new publish that makes three posts, hence latest_revision 3.
            Call(server, "level", "{\"codename\":\"C-SHAREDLEVEL\",\"ident\":\"aaaaaaaaaaaaaaaa\",\"blocks\":[]}");
            Call(server, "level", Level("C-SHAREDAGAIN", "Shared Two"));
            run = GameRun.Run(SHOW, run.DataDir, server.Url);
            Assert.Contains("Text \"\tShared Two\t\"", run.Output);
            // The second run must drop the withdrawn level from its local Levels.jlv, not only
            // show the new one.
            Assert.DoesNotContain("Shared One", run.ReadFile("Levels.jlv"));
            Assert.Contains("\"latest_revision\":3,", run.ReadFile("Levels.jlv"));
        }
    }
}
