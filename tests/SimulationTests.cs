/*
 * Builds models of the game's blocks directly, on a 7 by 10 floor of walls at y -1, steps them
 * with Geometry.ComputeNextStep, and checks positions, groups, powered cells, sounds and output
 * counters for each kind of block. Floor, Put and Product fill a Model; Run builds the initial
 * geometry and applies a number of steps, starting again from the model on each call; All, V and
 * Sound read the results. The last two tests go through the host on level 1 instead: Tool and
 * Place script controller 1, BuildFirstLevel lays the two conveyors, Speed picks a speed by its
 * offset from the current one, and Counters reads the output counter from every dump.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static UnitVector3Int;

namespace NanIndustryVR.Tests
{
    /* Job 13: models of the game's blocks on a floor of walls at y = -1, built and stepped as World and
       GeomThread do. Jobs 12 and 11 through the host. Rotations default to forward +z, up +y. */
    public class SimulationTests
    {
        /// <summary>
        /// The first axis is the direction the block faces, as the tests bear out: a Left blocker
        /// at (0 0 0) extends to (-1 0 0), and a Down sensor looks at the cell below it.
        /// </summary>
        static readonly RotationInt Right = new RotationInt(right, back);
        static readonly RotationInt Left = new RotationInt(left, forward);
        static readonly RotationInt Back = new RotationInt(back, left);
        static readonly RotationInt Down = new RotationInt(down, right);

        /// <summary>
        /// Walls for x from -3 to 3 and z from -5 to 4, enough room for every block the tests
        /// place, down to the pusher at z -4.
        /// </summary>
        static Model Floor()
        {
            var m = new Model();
            for (int x = -3; x <= 3; x++)
                for (int z = -5; z <= 4; z++)
                    m.AddBlock(new Wall { position = V(x, -1, z) });
            return m;
        }

        /// <summary>
        /// The new() constraint lets one helper place any block type at a cell with an optional
        /// rotation.
        /// </summary>
        static void Put<T>(Model m, int x, int y, int z, RotationInt r = default) where T : BaseBlock, new()
        {
            m.AddBlock(new T { position = V(x, y, z), rotation = r });
        }

        static void Product(Model m, int x, int y, int z, byte kind = 3)
        {
            m.AddBlock(new ProductBlock { position = V(x, y, z), kind = kind });
        }

        /// <summary>
        /// Each call starts over from the model, so Run(m, 2) replays both steps; the blocker test
        /// relies on this when it adds a sensor to m and runs again.
        /// </summary>
        static Geometry Run(Model m, int steps)
        {
            var g = m.BuildInitialGeometry();
            for (int i = 0; i < steps; i++)
                g = Geometry.ComputeNextStep(g);
            return g;
        }

        static T[] All<T>(Geometry g) where T : Block => g.blocks.OfType<T>().ToArray();
        static Vector3Int V(int x, int y, int z) => new Vector3Int(x, y, z);
        static bool Sound(Geometry g, Geometry.Fx fx) => g.sound_effects.Any(s => s.sound_name == fx);

        [Fact]
        public void InertiaKeepsAProductMovingUntilSomethingStopsIt()
        {
            var m = Floor();
            Put<ConveyorBlock>(m, 0, 0, 0);
            Product(m, 0, 1, 0);
            Put<Wall>(m, 0, 1, 4);
            // After the first step the belt has moved it one cell on.
            Assert.Equal(V(0, 1, 1), All<ProductBlock>(Run(m, 1)).Single().position);     // the belt moves it
            var g = Run(m, 2);
            Assert.Equal(V(0, 1, 2), All<ProductBlock>(g).Single().position);     // one cell off the belt
            g = Run(m, 5);
            var p = All<ProductBlock>(g).Single();
            // It leaves the belt at z 2 and coasts to z 3, where the wall at z 4 stops it and its
            // group's movement becomes zero.
            Assert.Equal(V(0, 1, 3), p.position);
            Assert.Equal(zero, p.group.movement);
        }

        /* a sensor above the product's cell powers, through a conduit's beam, the pusher below it */
        [Fact]
        public void APusherExtensionMovesAProductOneCellThenRetracts()
        {
            var m = Floor();
            Put<PusherBlock>(m, 0, 0, 0);
            // The conduit above the pusher beams down into it, and the sensor at (0 1 1) faces
            // down onto the product's cell.
            Put<ConduitBlock>(m, 0, 1, 0, Down);
            Put<SensorBlock>(m, 0, 1, 1, Down);
            Product(m, 0, 0, 1);
            var g = Geometry.ComputeNextStep(m.BuildInitialGeometry());
            // After one step the extension fills the product's old cell and the product is at z 2;
            // the next step brings the extension back into the pusher's cell.
            Assert.Equal(V(0, 0, 1), All<PusherExtensionBlock>(g).Single().position);
            Assert.Equal(V(0, 0, 2), All<ProductBlock>(g).Single().position);
            Assert.True(Sound(g, Geometry.Fx.Push));
            g = Geometry.ComputeNextStep(g);
            Assert.Equal(V(0, 0, 0), All<PusherExtensionBlock>(g).Single().position);
            Assert.True(Sound(g, Geometry.Fx.Retract));
        }

        [Fact]
        public void ABlockerExtendsItsExtensionUnlessPowered()
        {
            var m = Floor();
            Put<BlockerBlock>(m, 0, 0, 0, Left);
            var g = Run(m, 1);
            var ext = All<BlockerExtensionBlock>(g).Single();
            Assert.Equal(V(-1, 0, 0), ext.position);
            Assert.NotNull(ext.group);      // its own body; the blocker is held by the floor
            Assert.Null(All<BlockerBlock>(g).Single().group);

            Put<SensorBlock>(m, 0, 0, 1, Down);     // sees the floor: always powered
            g = Run(m, 2);
            // Powered, the extension stays in the blocker's own cell.
            Assert.Equal(V(0, 0, 0), All<BlockerExtensionBlock>(g).Single().position);
        }

        [Fact]
        public void ProductsUnderTwoWeldersAreWeldedAndMoveAsOneGroup()
        {
            var m = Floor();
            Put<WelderBlock>(m, 0, 2, 0);
            Put<WelderBlock>(m, 1, 2, 0);
            Product(m, 0, 1, 0);
            Product(m, 1, 1, 0);
            Put<ConveyorBlock>(m, 0, 0, 0);     // under one of them only
            var g = Run(m, 1);
            var products = All<ProductBlock>(g);
            // Both products reach z 1, though only one had a belt under it, because welding made
            // them one group.
            Assert.Equal(new[] { V(0, 1, 1), V(1, 1, 1) }, products.Select(p => p.position).OrderBy(p => p.x));
            Assert.Same(products[0].group, products[1].group);
            Assert.True(Sound(g, Geometry.Fx.Weld));
            Assert.True(g.weld_mesh.NonEmpty);
        }

        /* sensor -> conduit -> conduit, whose beam crosses an empty cell to a pusher */
        [Fact]
        public void ASensorThatSeesABlockPowersConduitsWhoseBeamPowersAPusher()
        {
            // The same layout with or without a product at (1 0 0), in front of the sensor that
            // faces +x. The last conduit faces back, so its beam crosses the empty cell at z -3 to
            // reach the pusher at z -4.
            Geometry Build(bool product)
            {
                var m = Floor();
                Put<SensorBlock>(m, 0, 0, 0, Right);
                Put<ConduitBlock>(m, 0, 0, -1, new RotationInt(up, right));
                Put<ConduitBlock>(m, 0, 0, -2, Back);
                Put<PusherBlock>(m, 0, 0, -4, Right);
                if (product)
                    Product(m, 1, 0, 0);
                return Run(m, 1);
            }
            var g = Build(true);
            // electricity is a set of powered cells; the four block cells must all be in it,
            // whatever else it holds.
            Assert.Subset(g.electricity, new[] { V(0, 0, 0), V(0, 0, -1), V(0, 0, -2), V(0, 0, -4) }.ToHashSet());
            Assert.Empty(Build(false).electricity);
        }

        [Fact]
        public void AnEvisceratorDestroysAProductMovedInFrontOfIt()
        {
            // Facing back from z 2, the eviscerator's front cell is (0 1 1), where the belt puts
            // the product after one step.
            var m = Floor();
            Put<ConveyorBlock>(m, 0, 0, 0);
            Product(m, 0, 1, 0);
            Put<EvisceratorBlock>(m, 0, 1, 2, Back);
            Put<PlatformBlock>(m, 0, 0, 2);
            var g = Run(m, 1);
            Assert.Empty(All<ProductBlock>(g));
            Assert.Single(g.eviscerated_blocks);
            Assert.True(Sound(g, Geometry.Fx.Eviscerate));
        }

        [Fact]
        public void AMillerTurnsAProductOfKind0InFrontIntoKind7FacingIt()
        {
            var m = Floor();
            Put<ConveyorBlock>(m, 0, 0, 0);
            Product(m, 0, 1, 0, kind: 0);
            // Facing left from (1 1 1), the miller's front cell is (0 1 1), where the product
            // lands after one belt step.
            Put<MillerBlock>(m, 1, 1, 1, Left);
            var g = Run(m, 1);
            var p = All<ProductBlock>(g).Single();
            Assert.Equal(V(0, 1, 1), p.position);
            Assert.Equal(7, p.kind);
            Assert.Equal(right, p.rotation.forward);       // away from the miller
        }

        [Fact]
        public void ARotatorTurnsTheBodyInFrontAQuarterTurnThenRests()
        {
            var m = Floor();
            Put<PlatformBlock>(m, 0, 0, 0);
            Put<RotatorBlock>(m, 0, 1, 0);      // turns about its up axis the body at (0, 1, 1)
            Put<ConduitBlock>(m, 0, 1, 1);
            Put<ConduitBlock>(m, -1, 1, 1);
            var g = Run(m, 1);
            // A quarter turn about the pivot cell (0 1 1) takes the conduit at x -1 to z 2, while
            // the one on the pivot stays where it is.
            Assert.Equal(new[] { V(0, 1, 1), V(0, 1, 2) }, All<ConduitBlock>(g).Select(b => b.position).OrderBy(p => p.z));
            // rotations is keyed by the rotator's cell: active on the step that turns, afterglow
            // on the next.
            Assert.Equal(RotatorBlock.TAG_ACTIVE, g.rotations[V(0, 1, 0)]);
            Assert.True(Sound(g, Geometry.Fx.Rotate));
            Assert.Equal(RotatorBlock.TAG_AFTERGLOW, Geometry.ComputeNextStep(g).rotations[V(0, 1, 0)]);
        }

        [Fact]
        public void AnInputSpawnsItsProductOnlyWhenItsCellIsFree()
        {
            var m = Floor();
            Put<InputConveyorBlock>(m, 0, 0, 0, Right);
            Product(m, 0, 1, 0);
            Put<Wall>(m, 1, 1, 0);      // the product cannot leave
            m.ChangeMinInputSteps(1, false);
            // The product placed on the input is missing from the initial geometry and appears
            // only once steps are run.
            Assert.Empty(All<ProductBlock>(m.BuildInitialGeometry()));
            // The input faces +x, so the wall at (1 1 0) keeps the spawned product on the input's
            // cell for all four steps.
            var g = Run(m, 4);
            Assert.Equal(V(0, 1, 0), All<ProductBlock>(g).Single().position);
            Assert.Equal(3, g.current_input_counters[0]);     // counted on, waiting for the cell
        }

        /// <summary>
        /// The product placed on the output is kind 3, the default. A delivered product of kind 3
        /// is taken, and one of kind 4 is rejected.
        /// </summary>
        static Model OutputModel(byte delivered_kind)
        {
            var m = Floor();
            Put<OutputNumberBlock>(m, 0, 0, 2);
            Product(m, 0, 1, 2);
            Put<ConveyorBlock>(m, 0, 0, 0);
            Put<ConveyorBlock>(m, 0, 0, 1);
            Product(m, 0, 1, 0, delivered_kind);
            return m;
        }

        [Fact]
        public void AnOutputTakesACorrectProductAndCountsDown()
        {
            // After two steps the delivered product has reached z 2 and both tags still read 23;
            // the third step takes it and counts the second tag down to 22.
            var g = Run(OutputModel(3), 2);
            Assert.Equal(new[] { 23, 23 }, g.current_output_tags);
            g = Geometry.ComputeNextStep(g);
            Assert.Equal(22, g.current_output_tags[1]);
            Assert.Empty(All<ProductBlock>(g));
            Assert.True(Sound(g, Geometry.Fx.Output));
        }

        [Fact]
        public void AWrongProductMarksItsOutput24AndStays()
        {
            // By the third step the kind 4 product is on the output, which is marked TAGX; the
            // geometry is flagged invalid, and the product stays on that cell without moving.
            var g = Run(OutputModel(4), 3);
            Assert.Equal(OutputNumberBlock.TAGX, g.current_output_tags[1]);
            Assert.True(g.is_invalid);
            var p = All<ProductBlock>(g).Single();
            Assert.Equal(V(0, 1, 2), p.position);
            Assert.Equal(zero, p.group.movement);
        }

        /* ---------- through the host: level 1, "First Steps" ---------- */

        // a toolbox opens at the hand, put at (0.2, 1.2, 0.3); the tool at xyz (as `look` lists it) is picked
        static string Tool(string xyz) => "ctrl 1 0.2 1.2 0.3 0 0 0\nframes 2\ndown 1 touchpad\nframes 10\nctrl 1 " + xyz +
            "\nframes 10\nup 1 touchpad\nframes 5\n";
        /// <summary>
        /// Cell strings here carry the rotation as well, e.g. "0 0 2 0 90 0" for a cell turned 90
        /// degrees about y.
        /// </summary>
        static string Place(string cell) => "ctrl 1 cell " + cell + "\nframes 3\ndown 1 trigger\nframes 2\nup 1 trigger\nframes 5\n";

        /* level 1's first slot, and its two conveyors: input -> conveyors -> output */
        const string FIRST_LEVEL = "frames 30\nhead 0 1.6 0 30 0 0\nframes 5\ndown 0 trigger\nframes 3\nup 0 trigger\n" +
            "frames 60\nclick Save 1\nframes 120\nhead 0 1.6 0 0 0 0\n";
        /// <summary>
        /// Picks the conveyor, then lays one at (0 0 -1) and one turned 90 degrees at (0 0 2), the
        /// same pair the tutorial test places on level 1.
        /// </summary>
        static string BuildFirstLevel() => FIRST_LEVEL + Tool("0.043 1.28 0.271") + Place("0 0 -1 0 0 0") + Place("0 0 2 0 90 0");

        // speeds rewind, pause, play, fast, faster, stop; their toolbox opens with the current one at the hand
        static readonly float[] SX = { 0.051f, 0.123f, 0.201f, 0.36f, 0.438f, 0.512f }, SZ = { 0.24f, 0.273f, 0.294f, 0.298f, 0.281f, 0.252f };
        /// <summary>
        /// The speed menu opens with the current speed at the hand's (0.2, 1.2, 0.3), so the target
        /// is found from the difference of the two speeds' places. For Speed(3, 2), x is 0.2 + 0.36
        /// - 0.201 = 0.359 and z is 0.3 + 0.298 - 0.294 = 0.304, give or take float rounding.
        /// InvariantCulture keeps a '.' as the decimal point in any locale.
        /// </summary>
        static string Speed(int to, int from) => Tool(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "{0} 1.2 {1}", 0.2f + SX[to] - SX[from], 0.3f + SZ[to] - SZ[from]));

        /* the output counter's look in each `look`: 10 .. 1 to go, 0 done */
        static int[] Counters(string output) => Regex.Matches(output, @"DrawMeshInstanced output (\d+|done) ")
            .Select(mt => mt.Groups[1].Value == "done" ? 0 : int.Parse(mt.Groups[1].Value)).ToArray();

        [Fact]
        public void TheFactoryRunsAtSpeedPausesRewindsAndStops()
        {
            // The first speed pick is play; after that, each Speed call names play or the speed
            // picked before it as the current one.
            var run = GameRun.Run(BuildFirstLevel() + Tool("0.358 1.2 0.279") +   // play, then:
                Speed(3, 2) + "frames 450\nlook\n" +                  // fast: some 30 of the 42 cycles
                Speed(1, 3) + "look\nframes 100\nlook\n" +           // pause
                Speed(0, 1) + "frames 150\nlook\n" +                  // rewind
                Speed(5, 0) + "frames 200\nlook\n");                  // stop
            var c = Counters(run.Output);
            // One counter for each of the five dumps.
            Assert.Equal(5, c.Length);
            Assert.True(c[0] < 10);                     // delivered at speed
            Assert.Equal(c[1], c[2]);                   // paused
            Assert.True(c[3] > c[2]);                   // rewound steps give deliveries back
            Assert.Equal(10, c[4]);                     // stopped: the factory as built
            // The text after the last dump marker must show the player's tool menu and no speed
            // menu.
            var last = run.Output.Substring(run.Output.LastIndexOf("\nBoot\n"));
            Assert.Contains("\ntool selection\n", last);
            Assert.DoesNotContain("speed selection", last);
            Assert.Contains("sound: Fx Output", run.Output);
        }

        [Fact]
        public void TheInputRateToolSetsMinInputStepsThatSpacesTheInputs()
        {
            // the input rate tool: the hand 3 cm lower picks the next number, 5; then play, faster
            var run = GameRun.Run(BuildFirstLevel() + Tool("0.043 1.12 0.271").Replace("up 1", "ctrl 1 0.043 1.09 0.271\n" +
                "frames 10\nup 1") + Tool("0.358 1.2 0.279") + Speed(4, 2) + "frames 3000\n");
            // Speed(4, 2) picks faster, and 3000 frames are run before the solution file is read.
            // Worked through: the last of ten inputs comes at cycle 1 + 9 × 5 = 46 and is
            // delivered at 51.
            var solution = run.ReadFile("Solutions/C-CKWECZAUBSL.s1.jsl");
            Assert.Contains("\"min_input_steps\":5", solution);
            // ten products, one every 5 cycles from cycle 1, each delivered 5 cycles later (42 at 4)
            Assert.Contains("\"solved_cycles\":51", solution);
        }
    }
}
