/*
 * Runs the ActiveRoute job end to end against text board files. Each test writes a board into its
 * own temporary folder and routes it through the same calls as the example program. It then counts
 * the tracks, connections or from-tos left on the board and checks the lines collected in
 * Host.Shown. The constructor clears Host.Shown so every test sees only its own messages, and
 * Dispose clears AR_DEBUG and deletes the board folder; a session folder kept under AR_DEBUG lies
 * beside that folder, not in it, so the tests that keep one delete it themselves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ActiveRoute;
using DXP;
using PCB;
using Xunit;

namespace ActiveRouter.Tests
{
    public class JobTests : IDisposable
    {
        // CLK and DATA cross: on one layer only one of them routes
        const string CrossingBoard = @"
layer TopLayer
layer BottomLayer
pad U1-1 CLK 100 100
pad U1-2 DATA 100 300
pad U2-1 DATA 600 100
pad U2-2 CLK 600 300
selected connection CLK U1-1 U2-2
selected connection DATA U1-2 U2-1
";
        /// <summary>
        /// Unique for each test, since xUnit creates a new instance for every test; its file name
        /// also becomes part of SessionDir.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "ARTest" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Base name for both the board file and SessionDir; tests that route twice change it
        /// first, which gives the second run its own board file and session folder.
        /// </summary>
        string name = "Board";

        public JobTests()
        {
            Directory.CreateDirectory(folder);
            Host.Shown.Clear();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("AR_DEBUG", null);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The folder the job is expected to use for its session files, for example
        /// AR_ARTest&lt;guid&gt;_Board in the temporary folder; tests only check whether it exists
        /// and what it holds.
        /// </summary>
        string SessionDir
        {
            get { return Path.Combine(Path.GetTempPath(), "AR_" + Path.GetFileName(folder) + "_" + name); }
        }

        /// <summary>
        /// Writes boardText as &lt;name&gt;.PcbDoc, opens it and routes the board's selected
        /// objects on the named layers; with no names the layer list is empty. It returns the board
        /// so callers can count what the job left on it.
        /// </summary>
        IPCB_Board Route(string boardText, params string[] layerNames)
        {
            string path = Path.Combine(folder, name + ".PcbDoc");
            File.WriteAllText(path, boardText);
            IServerDocument document = DXP.GlobalVars.Client.OpenDocument("PCB", path);
            IPCB_Board board = IPCB_ServerInterfaceHelper.GetPCBBoardByPath(PCB.GlobalVars.PCBServer, document.GetFileName());
            ActiveRoute.ActiveRouter.Run(document, board.SelectedObjects(), layerNames.Select(V7_Layer.FromName).ToList());
            return board;
        }

        /// <summary>
        /// Counts the board's primitives of one object kind; eV6_NoLayer, the default, adds no
        /// layer filter, so primitives on every layer count.
        /// </summary>
        static int Count(IPCB_Board board, TObjectId id, TV6_Layer layer = TV6_Layer.eV6_NoLayer)
        {
            IPCB_BoardIterator iterator = board.BoardIterator_Create();
            iterator.AddFilter_ObjectSet(new TObjectSet { id });
            if (layer != TV6_Layer.eV6_NoLayer)
                iterator.AddFilter_LayerSet(new TV6_LayerSet { layer });
            int count = 0;
            for (IPCB_Primitive prim = iterator.FirstPCBObject(); prim != null; prim = iterator.NextPCBObject())
                count++;
            return count;
        }

        [Fact]
        public void RoutesTheSelectionOnTheGivenLayers()
        {
            // The two connections cross, so each needs its own layer: two tracks, one of them on
            // the bottom, and no connection left shows both were replaced.
            IPCB_Board board = Route(CrossingBoard, "TopLayer", "BottomLayer");

            Assert.Equal(2, Count(board, TObjectId.eTrackObject));
            Assert.Equal(1, Count(board, TObjectId.eTrackObject, TV6_Layer.eV6_BottomLayer));
            Assert.Equal(0, Count(board, TObjectId.eConnectionObject));
            Assert.Contains("Messages:     Completion of Selected Connections 100%", Host.Shown);
        }

        [Fact]
        public void RoutesOnTheCurrentLayerWhenNoneIsGiven()
        {
            // With no layer names the job uses the current layer; only one of the crossing pair
            // fits there, so one connection stays.
            IPCB_Board board = Route(CrossingBoard + "current BottomLayer");

            Assert.Equal(1, Count(board, TObjectId.eTrackObject, TV6_Layer.eV6_BottomLayer));
            Assert.Equal(1, Count(board, TObjectId.eConnectionObject));

            // An internal plane as the current layer gives an information message and no tracks.
            name = "Plane";
            board = Route(CrossingBoard + "current InternalPlane1");

            Assert.Contains("Information: Please select appropriate layer to route.", Host.Shown);
            Assert.Equal(0, Count(board, TObjectId.eTrackObject));
        }

        [Fact]
        public void RoutesAlongTheRouteGuide()
        {
            // AR_DEBUG keeps the session folder, so the generated command file can be read
            // afterwards.
            Environment.SetEnvironmentVariable("AR_DEBUG", "1");
            // Removing "selected " leaves the connections unselected, and the fromto lines name
            // the same pin pairs; the command file must then select both nets by name. On one
            // layer only one of the crossing pair routes, which gives 50%, and no from-to remains.
            IPCB_Board board = Route(CrossingBoard.Replace("selected ", "") + "fromto CLK U1-1 U2-2\nfromto DATA U1-2 U2-1", "TopLayer");

            Assert.Contains("select nets CLK DATA", File.ReadAllText(Path.Combine(SessionDir, "ActiveRoute.scmd")));
            Assert.Equal(0, Count(board, TObjectId.eFromToObject));
            Assert.Equal(1, Count(board, TObjectId.eTrackObject));
            Assert.Contains("Messages:     Completion 50.0% / Selected 2 / Routed 1 / Failed 1", Host.Shown);
            Directory.Delete(SessionDir, true);
        }

        [Fact]
        public void AppliesTheCommandTemplate()
        {
            // scmd.txt beside the board is read as the command template; its ignore line keeps
            // DATA out of the routing.
            File.WriteAllText(Path.Combine(folder, "scmd.txt"), "ignore net DATA\n");
            // 21 pads on net BIG, B1 at x 10 through B21 at x 210, all at y 900: one pin more than
            // the limit of 20 named in the expected message.
            string bigNet = string.Concat(Enumerable.Range(1, 21).Select(i => string.Format("pad B{0} BIG {0}0 900\n", i)));
            // The split plane on InternalPlane1 makes GND a plane net. Of the four selected
            // connections only CLK routes, because DATA is ignored and BIG and GND are skipped, so
            // three connections remain.
            IPCB_Board board = Route(CrossingBoard + bigNet + "selected connection BIG B1 B2\n" +
                "pad G1 GND 100 1000\npad G2 GND 600 1000\nselected connection GND G1 G2\nsplitplane GND InternalPlane1", "TopLayer");

            Assert.Equal(1, Count(board, TObjectId.eTrackObject));
            Assert.Equal(3, Count(board, TObjectId.eConnectionObject));
            Assert.Contains("Messages:     Selected net BIG ignored because it is either a plane net or has > 20 pins.", Host.Shown);

            // Ignoring both nets leaves nothing to route, and the job reports that instead.
            File.WriteAllText(Path.Combine(folder, "scmd.txt"), "ignore net CLK DATA\n");
            name = "Ignored";
            Route(CrossingBoard, "TopLayer");

            Assert.Contains("Information: No nets to route after applying ignore list.", Host.Shown);
        }

        [Fact]
        public void ShowsProgressAndStatusFromTheRouterMessages()
        {
            // Router messages show up as status lines. PASS 1 of 150 matches the MaxPassCount
            // default of 150 checked in RuleTests, and the router's time message is never passed
            // on.
            Route(CrossingBoard, "TopLayer");

            Assert.Contains("Status 3: Processing board...", Host.Shown);
            Assert.Contains(Host.Shown, s => s.StartsWith("Status 3: Routing area "));
            Assert.Contains("Status 3: PASS 1 of 150", Host.Shown);
            Assert.Contains(Host.Shown, s => s.StartsWith("Status 3: Completion rate: 50%"));
            Assert.Contains("Status 3: 50% - Post-processing: 1 wires written to Board.ses", Host.Shown);
            Assert.Contains("Messages:     50% - Post-processing: 1 wires written to Board.ses", Host.Shown);
            Assert.Contains("Messages:     PASS 1 of 150", Host.Shown);
            Assert.DoesNotContain(Host.Shown, s => s.Contains("time:"));
            Assert.Contains("Progress: 95", Host.Shown);
        }

        [Fact]
        public void CancelsWithEsc()
        {
            // xdotool holds Escape down for five seconds; the one-second wait lets the key go down
            // before routing starts. The test needs xdotool on the path and a display for it to
            // act on.
            using (Process esc = Process.Start("xdotool", "keydown Escape sleep 5 keyup Escape"))
            {
                Thread.Sleep(1000);
                IPCB_Board board = Route(CrossingBoard, "TopLayer");
                esc.WaitForExit();

                // A cancelled job adds no tracks, shows no information or error, and removes its
                // session folder.
                Assert.Equal(0, Count(board, TObjectId.eTrackObject));
                Assert.DoesNotContain(Host.Shown, s => s.StartsWith("Information:") || s.StartsWith("Error:"));
                Assert.False(Directory.Exists(SessionDir));
            }
        }

        [Fact]
        public void SaysWhyNothingWasRouted()
        {
            // Without "selected " nothing is selected, so the job reports that there are no nets
            // to route.
            Route(CrossingBoard.Replace("selected ", ""), "TopLayer");
            Assert.Contains("Information: No nets to route.", Host.Shown);

            // The job looks for the router under Router beside the assembly holding Config.
            // Renaming the file hides it, and the finally block renames it back so later tests
            // still find it even when Route throws.
            string router = Path.Combine(Path.GetDirectoryName(typeof(Config).Assembly.Location), "Router", "ActiveRoute.exe");
            File.Move(router, router + ".off");
            try
            {
                name = "NoRouter";
                Route(CrossingBoard, "TopLayer");
            }
            finally
            {
                File.Move(router + ".off", router);
            }
            Assert.Contains(Host.Shown, s => s.StartsWith("Error: Cannot find router executables."));
        }

        [Fact]
        public void KeepsTheSessionFolderUnderArDebug()
        {
            // With AR_DEBUG set, the session folder survives with the command, design and session
            // files; Dispose does not remove it, so the test deletes it.
            Environment.SetEnvironmentVariable("AR_DEBUG", "1");
            Route(CrossingBoard, "TopLayer");

            foreach (string file in new[] { "ActiveRoute.scmd", "Board.dsn", "Board.ses" })
                Assert.True(File.Exists(Path.Combine(SessionDir, file)), file);
            Directory.Delete(SessionDir, true);

            // With AR_DEBUG cleared again, the second run, under another name, must leave no
            // session folder.
            Environment.SetEnvironmentVariable("AR_DEBUG", null);
            name = "Plain";
            Route(CrossingBoard, "TopLayer");
            Assert.Contains("Messages:     Completion of Selected Connections 50%", Host.Shown);
            Assert.False(Directory.Exists(SessionDir));
        }

        [Fact]
        public void ReadsTheRouterSettings()
        {
            Assert.True(Config.UsePipe);
            Assert.True(Config.ConvertSpecctraRules);
        }

        [Fact]
        public void ChecksTheRouterTools()
        {
            // Passes as long as CheckTools does not throw.
            GlobalEnv.CheckTools();
        }
    }
}
