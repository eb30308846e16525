/*
 * Drives the game through text scripts passed to GameRun.Run, then checks the text the run wrote.
 * Each script line moves the head or a controller, presses a button, clicks a GUI element, runs
 * frames, or asks for a look at the scene. The constants are reusable script pieces built on
 * OPEN_LEVEL, which brings the first level up. After cuts the output down to what follows a
 * marker, so an assertion sees only later events. The last test instead boots the host directly
 * and steps frames itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace NanIndustryVR.Tests
{
    public class StartTests
    {
        /* Looks at the first level's platform, opens its slot 1 and waits for the zoom. */
        const string OPEN_LEVEL = "frames 10\nhead 0 1.6 0 30 0 0\nframes 5\ndown 0 trigger\nframes 2\nup 0 trigger\n" +
                                  "frames 5\nclick Save 1\nframes 120\n";
        /* The first level's toolbox, opened with the hand at 0.2 1.2 0.3 (an empty centre): where its tools are. */
        const string CONVEYOR = "0.043 1.28 0.271", PLATFORM = "-0.029 1.28 0.237", MILLER = "0.121 1.2 0.292",
                     PLAY = "0.358 1.2 0.279", BACK_TO_INTRO = "0.2 1.12 0.3", CENTRE = "0.2 1.2 0.3";
        /// <summary>
        /// Aims controller 0 at cell 0 0 0 and pulls and releases the trigger, which places the
        /// tool in hand, as the Place Block sound in Job6 shows.
        /// </summary>
        const string PLACE_AT_0 = "ctrl 0 cell 0 0 0\nframes 3\ndown 0 trigger\nframes 3\nup 0 trigger\nframes 3\n";
        /// <summary>
        /// Same aim as PLACE_AT_0 but with the touchpad; on a block this picks that block's tool,
        /// or opens the menu when it matches the tool in hand, as the tests below check.
        /// </summary>
        const string PRESS_PAD_AT_0 = "ctrl 0 cell 0 0 0\nframes 3\ndown 0 touchpad\nframes 3\nup 0 touchpad\nframes 3\n";

        /// <summary>
        /// Opens the tool menu by pressing the touchpad with the hand at the empty centre, slides
        /// the hand to at while the pad is held, and releases there, picking whatever sits at that
        /// spot; releasing at CENTRE picks nothing.
        /// </summary>
        static string Pick(string at)
        {
            return "ctrl 0 " + CENTRE + "\nframes 2\ndown 0 touchpad\nframes 3\nctrl 0 " + at + "\nframes 3\nup 0 touchpad\nframes 3\n";
        }

        static string After(string output, string mark)
        {
            // Uses the last occurrence, so when a marker repeats, as scene loads and sounds do,
            // the tail starts at its final instance; a missing marker fails with its name before
            // Substring could throw.
            int i = output.LastIndexOf(mark);
            Assert.True(i >= 0, "missing: " + mark);
            return output.Substring(i);
        }

        /* ---------- one test a job ---------- */

        [Fact]
        public void Job1_BootOpensTheIntroSceneWithTheLevelBand()
        {
            var run = GameRun.Run("frames 30\nlook\n");
            Assert.Contains("scene loaded: Intro", run.Output);
            Assert.Contains("First Steps", run.Output);
        }

        [Fact]
        public void Job6_TheTouchpadOpensTheMenuPicksAToolAndQuickPicksFromABlock()
        {
            // The first touchpad press is held across a look so the open toolbox is dumped, then
            // released over the conveyor; after that is placed, Pick puts the miller in hand and
            // the touchpad press lands on the placed conveyor.
            var run = GameRun.Run(OPEN_LEVEL + "ctrl 0 " + CENTRE + "\nframes 2\ndown 0 touchpad\nframes 3\nlook\n" +
                                  "ctrl 0 " + CONVEYOR + "\nframes 3\nup 0 touchpad\nframes 3\n" + PLACE_AT_0 +
                                  Pick(MILLER) + PRESS_PAD_AT_0 + "look\n");
            Assert.Contains("toolbox:\n  tool platform \"platform\"", run.Output);
            Assert.DoesNotContain("\"level editor\"", run.Output);      // a built-in level has no editor
            Assert.Contains("sound: Place Block", run.Output);
            // the press on the conveyor picks its tool, without opening the menu
            var quick = After(run.Output, "sound: Open Tool Selection");
            // Split pieces minus one counts the marker: the miller pick and the quick pick give
            // two Select Tool sounds after the last menu opening, the one Pick(MILLER) made.
            Assert.Equal(2, quick.Split("sound: Select Tool").Length - 1);
            Assert.Contains("toolPrefab1(", After(quick, "sound: Select Tool"));
            Assert.DoesNotContain("toolPrefab30(", After(quick, "sound: Select Tool"));
            Assert.Contains("touchpad MenuIcon", After(quick, "sound: Select Tool"));
        }

        [Fact]
        public void Job15_OneGripMovesTheWorldTwoTurnAndScaleIt()
        {
            // One grip: controller 0 alone grips and rises 0.2 before the first look. Two grips:
            // the hands start 0.4 apart along x, spread to 0.8, then swing to lie 0.8 apart along
            // z.
            var run = GameRun.Run(OPEN_LEVEL + "ctrl 0 0.2 1.2 0.3\nctrl 1 -0.2 1.4 0.3\ndown 0 grip\nframes 2\n" +
                                  "ctrl 0 0.2 1.4 0.3\nframes 180\nup 0 grip\nframes 60\nlook\n" +
                                  "down 0 grip\ndown 1 grip\nframes 2\nctrl 0 0.4 1.4 0.3\nctrl 1 -0.4 1.4 0.3\nframes 60\n" +
                                  "ctrl 0 0 1.4 0.7\nctrl 1 0 1.4 -0.1\nframes 240\nlook\n");
            // The first look, after the single grip, still shows scale 0.1: one hand moves the
            // world without scaling it.
            Assert.Contains("world: position (0, 1.2, -0.1) rotation (0, 0, 0) scale (0.1, 0.1, 0.1)", run.Output);
            // Spreading the hands from 0.4 to 0.8 apart doubles the scale from 0.1 to 0.2, and
            // swinging the line between them from the x axis to the z axis is a quarter turn, read
            // here as a yaw of 270.
            Assert.Contains("world: position (0.8, 1, 0.3) rotation (0, 270", run.Output);
            Assert.Contains("scale (0.2, 0.2, 0.2)", run.Output);
        }

        [Fact]
        public void Job17_BackToIntroSavesTheSolutionAndReturns()
        {
            // Pick(BACK_TO_INTRO) chooses a command rather than a tool, hence the Select Command
            // sound checked below.
            var run = GameRun.Run(OPEN_LEVEL + Pick(CONVEYOR) + PLACE_AT_0 + Pick(BACK_TO_INTRO) + "frames 30\nlook\n");
            // The last Intro load is the return trip; the boot load before OPEN_LEVEL would not
            // show the saved progress.
            var intro = After(run.Output, "scene loaded: Intro");
            Assert.Contains("sound: Select Command", run.Output);
            Assert.Contains("<b>In-Progress</b>\\n1 blocks", intro);
            // The file is named after the level's codename; the one placed block shows as a single
            // group of four integers in its blocks array.
            Assert.Matches("\"blocks\":\\[-?\\d+,-?\\d+,-?\\d+,-?\\d+\\]", run.ReadFile("Solutions/C-CKWECZAUBSL.s1.jsl"));
        }

        [Fact]
        public void Job23_AnErrorShowsOnScreenUntilCleared()
        {
            // A fresh data directory gets a Local.jsl that is not valid JSON, raising the first
            // error at boot, and a custom level file that is not valid JSON either, raising a
            // second once Custom is clicked.
            string data = GameRun.NewDataDir();
            File.WriteAllText(Path.Combine(data, "Local.jsl"), "{broken");
            Directory.CreateDirectory(Path.Combine(data, "CustomLevels"));
            File.WriteAllText(Path.Combine(data, "CustomLevels", "x.jlv"), "[broken");
            // Clear is clicked before Custom; the check below looks only past the first Clear
            // button drawn, and if that button never shows, IndexOf gives -1 and Substring throws,
            // failing the test.
            var run = GameRun.Run("frames 3\nclick Clear\nframes 2\nclick Custom\nframes 3\n", data);
            Assert.Contains("gui label: Oops... something went wrong.", run.Output);
            Assert.Contains("gui text: ArgumentException: JSON parse error: 'b' is an invalid start of a property name", run.Output);
            // only after Clear does the next error show
            Assert.Contains("gui text: ArgumentException: JSON parse error: The JSON value could not be converted",
                            run.Output.Substring(run.Output.IndexOf("gui button: Clear")));
        }

        [Fact]
        public void Job24_TheWorldDrawsItsWallsAndBlocks()
        {
            // Only the output after the last Bkgnd Red load is searched, so the draws come from
            // the level scene with the conveyor placed at cell 0 0 0.
            var draws = After(GameRun.Run(OPEN_LEVEL + PLACE_AT_0 + "look\n").Output, "scene loaded: Bkgnd Red");
            Assert.Contains("MeshRenderer walls0 mesh ", draws);
            Assert.Contains("DrawMeshInstanced input conveyor submesh 0 material input conveyor count 1", draws);
            Assert.Contains("DrawMeshInstanced output 10 to go submesh 0", draws);
        }

        [Fact]
        public void Job25_TheLineMeshComponentMakesItsMeshOneSegment()
        {
            // one segment: two vertices at each end
            Assert.Contains("MeshRenderer line mesh mesh 4 vertices", GameRun.Run("frames 30\nlook\n").Output);
        }

        /* ---------- the rules these jobs rest on ---------- */

        [Fact]
        public void TheMenuPicksOnlyAShownEnabledToolWithinReach()
        {
            // Releases a first menu at the empty centre, opens a second, looks, releases over the
            // platform, looks again, and only then picks the conveyor.
            var run = GameRun.Run(OPEN_LEVEL + Pick(CENTRE) + "ctrl 0 " + CENTRE + "\nframes 2\ndown 0 touchpad\nframes 3\nlook\n" +
                                  "ctrl 0 " + PLATFORM + "\nframes 3\nup 0 touchpad\nframes 3\nlook\n" + Pick(CONVEYOR));
            var level = After(run.Output, "scene loaded: Bkgnd Red");
            // a tool that the level hides is shown as missing, and cannot be picked; nor can the empty centre
            Assert.Contains("  tool platform\n    model\n    missing tool(Clone)", level);
            Assert.DoesNotContain("  tool conveyor\n    model\n    missing tool", level);
            // Only the final Pick(CONVEYOR) may select, so exactly one Select Tool sound appears
            // in the level's output.
            Assert.Equal(1, level.Split("sound: Select Tool").Length - 1);
            Assert.DoesNotContain("toolPrefab0(", level);
            // After takes the last draws: section, from the second look, so the one selection must
            // follow both failed releases.
            Assert.Contains("sound: Select Tool", After(level, "draws:"));
        }

        [Fact]
        public void PressingOnABlockOfTheToolInHandOpensTheMenuInstead()
        {
            // With the conveyor in hand and a conveyor at cell 0 0 0, the touchpad press on that
            // block takes the menu branch of the quick pick.
            var run = GameRun.Run(OPEN_LEVEL + Pick(CONVEYOR) + PLACE_AT_0 + PRESS_PAD_AT_0);
            Assert.Contains("sound: Open Tool Selection", After(run.Output, "sound: Place Block"));
        }

        [Fact]
        public void TheTouchpadHintShowsCancelWhileDraggingAndTheSpeedWhilePlaying()
        {
            // The trigger stays down while the hand moves from cell 0 0 0 to 0 0 1, so the look in
            // between sees a drag in progress; Pick(PLAY) then starts the level.
            var run = GameRun.Run(OPEN_LEVEL + Pick(CONVEYOR) + "ctrl 0 cell 0 0 0\nframes 3\ndown 0 trigger\nframes 3\n" +
                                  "ctrl 0 cell 0 0 1\nframes 3\nlook\nup 0 trigger\nframes 3\n" + Pick(PLAY) + "frames 10\nlook\n");
            Assert.Contains("touchpad Cancel", run.Output);
            // the speed toolbox replaces the tools and starts at its initial speed
            var playing = After(run.Output, "sound: Select Command");
            Assert.Contains("\nspeed selection\n", playing);
            Assert.Contains("touchpad Play", playing);
        }

        [Fact]
        public void ReleasingOneOfTwoGripsClampsTheScale()
        {
            // Both hands grip 0.2 apart and spread to 1.2 apart, six times the distance; from the
            // starting scale of 0.1 seen in Job15 that would give 0.6, yet after grip 1 is
            // released and 240 frames pass the scale reads 0.5.
            var run = GameRun.Run(OPEN_LEVEL + "ctrl 0 0.1 1.4 0.3\nctrl 1 -0.1 1.4 0.3\ndown 0 grip\ndown 1 grip\nframes 2\n" +
                                  "ctrl 0 0.6 1.4 0.3\nctrl 1 -0.6 1.4 0.3\nframes 60\nup 1 grip\nframes 240\nlook\n");
            Assert.Contains("scale (0.5, 0.5, 0.5)", run.Output);
        }

        [Fact]
        public void OneShotEventsRunOnTheNextFrameInOrder()
        {
            // Driving the host without GameRun, the test points the game at a fresh data directory
            // through the environment variable before Boot.
            Environment.SetEnvironmentVariable("NANINDUSTRY_DATA", GameRun.NewDataDir());
            HostProgram.Boot();
            HostProgram.Frames(2);
            var order = new List<string>();
            // added during a frame's controller events, as a tool command adds them
            Action controller_event = () => {
                // While running, a queues c; c must wait for the frame after a and b rather than
                // join the batch being run.
                SceneLoader.OneShotEvent(() => { order.Add("a"); SceneLoader.OneShotEvent(() => order.Add("c")); });
                SceneLoader.OneShotEvent(() => order.Add("b"));
            };
            // The handler runs during exactly one frame and is removed before the next, so a and b
            // are queued once.
            StubEngine.BeforeUpdate += controller_event;
            HostProgram.Frames(1);
            StubEngine.BeforeUpdate -= controller_event;
            var seen = new List<string> { string.Join(" ", order) };
            HostProgram.Frames(1);
            seen.Add(string.Join(" ", order));
            HostProgram.Frames(1);
            seen.Add(string.Join(" ", order));
            HostProgram.Quit();
            // The frame that queues a and b runs neither; the next runs a then b in queue order;
            // the one after runs c.
            Assert.Equal(new[] { "", "a b", "a b c" }, seen);
        }
    }
}
