/*
 * Runs one external autorouting session for a PCB document. It gathers the nets to route from a
 * route guide file or from the selected primitives, builds a fresh temp session folder holding the
 * router executable, a command file and an exported .dsn design, runs the router as a child
 * process, and imports the resulting .ses session back into the board. Run is the entry point and
 * calls Initialize, Route, Finallize and PrintReport in that order, and each later step relies on
 * the paths, net list and flags that Initialize sets. While the router runs, each line of its
 * standard output updates the status bar, the progress bar and a session log, which PrintReport
 * then posts to the messages panel. Progress moves forward through fixed marks: 2, 8, 10 and 20
 * during setup, up to 80 while routing, and 95 before net analysis.
 */
using DXP;
using PCB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ActiveRoute
{
    internal partial class ActiveRouterCore
    {
        private const string WorkerMessage = "ActiveRoute";
        /// <summary>
        /// Matched against the whole router line before the InfoPrefix tag is stripped, so only an
        /// exact line equal to this text counts as a preprocessing tick.
        /// </summary>
        private const string PreProcessPrefix = "PREPROCESS|";
        private const string PreProcessMessage = "Processing board...";
        private const string InfoPrefix = "<INFO>";
        private const string ConflictsPrefix = "Conflicts";
        private const string PassStartPrefix = "PASS ";
        private const string CompletionRatePrefix = "Completion rate:";
        private const string PostProcessPrefix = "Post-processing";
        private const string TimePrefix = "time:";
        private const string USER_COMMANDS_FILENAME = "scmd.txt";
        private const string ROUTER_FOLDER = "Router";
        private const string ROUTER_EXE_FILENAME = "ActiveRoute.exe";
        private const string ROUTER_DLL_FILENAME = "ActiveRoute.dll";
        private const string ROUTER_SCMD_FILENAME = "ActiveRoute.scmd";
        private const string ROUTER_GUIDE_FILENAME = "RouteGuide.txt";
        private const string MSVCP_FILENAME = "msvcp100.dll";
        private const string MSVCR_FILENAME = "msvcr100.dll";
        /// <summary>
        /// FinalCleanUp keeps the session folder whenever this environment variable exists,
        /// whatever its value.
        /// </summary>
        private const string AR_DEBUG_MODE_VAR = "AR_DEBUG";
        /// <summary>
        /// Upper bound for the progress bar while the router runs. Preprocessing ticks and pass
        /// interpolation never move it past this value, and Route sets it exactly once the process
        /// ends.
        /// </summary>
        private const int MaxRoutingPercent = 80;

        readonly IServerDocument pcbDoc;
        readonly List<IPCB_Primitive> primitives;
        readonly List<uint> layers;
        /// <summary>
        /// Starts at -1 in Run, so the first PASS line raises it to 0 and keeps the progress bar at
        /// the routing base, and pass N of the router maps to N in the interpolation.
        /// </summary>
        int passCounter;
        /// <summary>
        /// Base of the routing progress range. It is taken from currentPercent when routing starts
        /// and raised by one for each preprocessing line, which also lifts the starting point of
        /// the pass interpolation.
        /// </summary>
        int routingPercent;
        int currentPercent;
        int maxRouterPass;
        string sessionDir;
        string inputFilePath;
        string outputFilePath;
        string scmdFilePath;
        string projectDirectory;
        string internalProjectName;
        string routeGuideFilePath;
        IPCB_Board board;
        List<IPCB_Net> netList;
        ScmdFile scmdFile;
        CoordRect routeBounds;
        string statusMessage;
        string lastCompletionRate;
        bool isDebugMode;
        /// <summary>
        /// Set by GetRouteNetList when the route guide file names nets. It changes how the export,
        /// the import, glossing and the completion count behave.
        /// </summary>
        bool hasRouteGuide;
        /// <summary>
        /// Number of selected items reported by the command file. When it is zero, the completion
        /// figure comes from the router's own rate instead of from counting connections.
        /// </summary>
        int selectionCount;
        /// <summary>
        /// Count of from-to and connection objects before export. After routing it is compared with
        /// a fresh count to find how many connections were routed.
        /// </summary>
        int totalFromtosCount;
        /// <summary>
        /// Collects router messages and setup notes for one run. Run clears it, ScmdFile.Generate
        /// may append to it, and PrintReport writes it out.
        /// </summary>
        readonly List<string> activeRouteLog;
        readonly AutoRouterTimings timings;

        // filters
        private static TObjectSet GroupFilterObjSet;
        /// <summary>
        /// Used by AddNetPrim to check whether a net still has any connection object, that is,
        /// anything left to route.
        /// </summary>
        private static TObjectSet ConnectionFilterObjSet;

        internal AutoRouterTimings Timings { get { return timings; } }

        /// <summary>
        /// Builds the filter sets once for all instances. GroupFilterObjSet limits component and
        /// polygon walks to pads and regions.
        /// </summary>
        static ActiveRouterCore()
        {
            ConnectionFilterObjSet = new TObjectSet { TObjectId.eConnectionObject };
            GroupFilterObjSet = new TObjectSet { TObjectId.ePadObject, TObjectId.eRegionObject };
        }

        /// <summary>
        /// The board is looked up by the document path here, and Initialize looks it up again
        /// before building the command file.
        /// </summary>
        public ActiveRouterCore(IServerDocument argPcbDoc, List<IPCB_Primitive> argPrimitives, List<uint> argLayers)
        {
            pcbDoc = argPcbDoc;
            primitives = argPrimitives;
            layers = argLayers;

            board = IPCB_ServerInterfaceHelper.GetPCBBoardByPath(PCB.GlobalVars.PCBServer, pcbDoc.GetFileName());
            timings = new AutoRouterTimings();
            activeRouteLog = new List<string>();
        }

        /// <summary>
        /// Top-level sequence for a session. Per-run state is reset first so that one instance can
        /// run more than once. The finally block always closes the progress bar and cleans up,
        /// including when Initialize returns false or throws.
        /// </summary>
        public void Run()
        {
            Utils.IsEscPressed();
            passCounter = -1;
            statusMessage = "";
            currentPercent = 0;
            lastCompletionRate = "0%";
            activeRouteLog.Clear();
            DXP.Utils.PercentInit(WorkerMessage, 100);
            // Debug mode only needs the variable to exist; an empty value still counts.
            isDebugMode = Environment.GetEnvironmentVariable(AR_DEBUG_MODE_VAR) != null;
            try
            {
                // Initialize returns false when there is nothing to route or no usable layer, and
                // it has already told the user. Routing and the report are then skipped, and the
                // finally cleanup still runs.
                if (Initialize())
                {
                    Route();
                    Finallize();
                    PrintReport();
                }
            }
            catch (OperationCanceledException)
            {
                // user cancelled
            }
            catch (Exception ex)
            {
                // Every other failure, including the exceptions Initialize throws with their
                // user-facing text, ends up as one error dialog.
                DXP.Utils.ShowError(ex.Message, WorkerMessage);
            }
            finally
            {
                DXP.Utils.PercentFinish();
                FinalCleanUp();
            }
        }

        /// <summary>
        /// The timing lines and then the session log become sub-items of a single messages-panel
        /// entry whose summary shows the total time. Nothing is posted if no message manager is
        /// available.
        /// </summary>
        private void PrintReport()
        {
            // Print the ActiveRoute data in the messages panel (CTRL+M)
            // includes ActiveRoute info like pass information and event log
            List<string> messages = new List<string>();
            messages.Add("ActiveRoute total time : " + TimeSpanToMinutes(timings.TotalTime));
            messages.Add("Initial setup : " + TimeSpanToMinutes(timings.InitializationTime));
            messages.Add("ActiveRoute : " + TimeSpanToMinutes(timings.RoutingTime));
            messages.Add("Net analyzer : " + TimeSpanToMinutes(timings.FinalizationTime));
            messages.Add("ActiveRoute session log :");
            messages.AddRange(activeRouteLog);

            IDXPMessagesManager manager;
            if (!Utils.TryGetMessageManager(out manager)) return;

            IDXPMessageItemDetails details = IDXPMessagesManagerHelper.CreateMesssageItemDetails(manager);
            IDXPMessageSubItem rootItem = IDXPMessageItemDetailsHelper.GetRootItem(details);

            foreach (string info in messages)
            {
                rootItem.AddSubItem(info, -1, "", "");
            }

            // The source column shows only the board's file name, not its full path.
            manager.AddMessage2(WorkerMessage, "Time : " + TimeSpanToMinutes(timings.TotalTime), WorkerMessage, Path.GetFileName(pcbDoc.GetFileName()), "", "", 0, false, "", "", details);
        }

        /// <summary>
        /// The cast binds before the division, so minutes come from whole seconds by integer
        /// division, and the seconds part comes from the TimeSpan. For example, 125 seconds gives
        /// "02:05". Runs of 100 minutes or more print three minute digits.
        /// </summary>
        private static string TimeSpanToMinutes(TimeSpan time)
        {
            return String.Format("{0:00}:{1}", (int)time.TotalSeconds / 60, time.ToString(@"ss"));
        }

        private static void SetProcessMessage(string message)
        {
            // Pane 2 shows the current phase together with the cancel hint. Pane 3 is used by
            // SetRoutingStatusMessage for the router's own messages.
            DXP.Utils.StatusBarSetState(2, message + " - ESC to Cancel");
        }

        private static void SetRoutingStatusMessage(string message)
        {
            DXP.Utils.StatusBarSetState(3, message);
        }

        /// <summary>
        /// Records the target position, then only advances the shared progress bar and never moves
        /// it back. For example, a bar at 10 with argPos 20 is advanced by 10, while argPos 8
        /// leaves it unchanged.
        /// </summary>
        private void SetProgressBarPosition(int argPos)
        {
            currentPercent = argPos;
            SetProcessMessage(WorkerMessage);
            var nCurPercent = DXP.Utils.CurrentPercentState().CurrentPercentCount;
            var nDelta = argPos - nCurPercent;
            if (nDelta > 0)
                DXP.Utils.PercentUpdateByNumber(nDelta);
        }

        /// <summary>
        /// Every run of characters outside ASCII letters and digits becomes one underscore. For
        /// example, "My Board--v2" becomes "My_Board_v2". The result names the session folder, the
        /// .dsn, the .ses and the .arpref files.
        /// </summary>
        string CorrectName(string sourceName)
        {
            return Regex.Replace(sourceName, "[^0-9a-zA-Z]+", "_");
        }

        // deletes temp folder and .arpref file
        // debug mode -> temp folder won't be deleted
        private void FinalCleanUp()
        {
            // Errors are shown rather than thrown because this runs in Run's finally block, where
            // a throw would hide the original outcome.
            try
            {
                if (!isDebugMode)
                {
                    // The delete is recursive and removes the copied router binaries, the exported
                    // design, the session and the command files together.
                    Directory.Delete(sessionDir, true);
                }

                // remove .arpref file
                string arPrefFilePath = Path.Combine(projectDirectory, internalProjectName + ".arpref");
                // The .arpref file sits in the project folder beside the board and is named from
                // the sanitized board name.
                if (File.Exists(arPrefFilePath))
                    File.Delete(arPrefFilePath);
            }
            catch (Exception ex)
            {
                DXP.Utils.ShowError(ex.Message, WorkerMessage);
            }
        }

        /// <summary>
        /// Runs the PCB:RouteGuide command so it writes the current route guide to the session
        /// folder. GetRouteNetList reads that file next to decide whether the guide or the
        /// selection drives the run.
        /// </summary>
        private void GenerateRouteGuideFile()
        {
            string arguments = string.Format("PathFile={0}", routeGuideFilePath);

            DXP.Utils.RunCommand("PCB:RouteGuide", arguments, IClientHelper.GetCurrentView(DXP.GlobalVars.Client));
        }

        /// <summary>
        /// Prepares everything the router needs, in an order that matters. It makes the session
        /// folder, copies the binaries, generates and reads the route guide, builds the net list,
        /// resolves the layers, writes the command file, computes bounds, exports the design and
        /// takes connection counts. It returns false only after telling the user why.
        /// </summary>
        internal bool Initialize()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            // setup local vars
            string tmpFolder = Path.GetTempPath();
            string fileName = pcbDoc.GetFileName();
            projectDirectory = Path.GetDirectoryName(fileName);
            internalProjectName = CorrectName(Path.GetFileNameWithoutExtension(fileName));
            // The folder name joins the parent folder name and the sanitized board name. For
            // example, a board C:\Work\Proj\Main.PcbDoc gives AR_Proj_Main in the temp path, so
            // the same board always reuses one folder.
            sessionDir = Path.Combine(tmpFolder, string.Format("AR_{0}_{1}", Path.GetFileName(projectDirectory), internalProjectName));

            // create temp project dir
            try
            {
                // Any folder left from an earlier run is deleted so that stale .ses or guide files
                // cannot be mistaken for new output.
                if (Directory.Exists(sessionDir))
                    Directory.Delete(sessionDir, true);
                Directory.CreateDirectory(sessionDir);
            }
            catch (UnauthorizedAccessException)
            {
                throw new Exception(string.Format("Cannot access folder {0}.{1}{1}Please check if the folder is used by another program.", sessionDir, Environment.NewLine));
            }

            inputFilePath = Path.Combine(sessionDir, internalProjectName + ".dsn");
            outputFilePath = Path.Combine(sessionDir, internalProjectName + ".ses");
            scmdFilePath = Path.Combine(sessionDir, ROUTER_SCMD_FILENAME);
            routeGuideFilePath = Path.Combine(sessionDir, ROUTER_GUIDE_FILENAME);

            // copy router contents to temp folder
            try
            {
                // The assembly's CodeBase is a file URI. Its unescaped path locates the folder of
                // this DLL, and the Router subfolder beside it holds the executables.
                var builder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                string assemblyHomeFolder = Uri.UnescapeDataString(builder.Path);

                string sourcePath = Path.Combine(Path.GetDirectoryName(assemblyHomeFolder), ROUTER_FOLDER);

                Utils.CopyFile(ROUTER_EXE_FILENAME, sourcePath, sessionDir);
                Utils.CopyFile(ROUTER_DLL_FILENAME, sourcePath, sessionDir);

                // The two runtime libraries are copied only when both exist in the router folder.
                // If one is missing, neither is copied.
                if (File.Exists(Path.Combine(sourcePath, MSVCP_FILENAME)) &&
                    File.Exists(Path.Combine(sourcePath, MSVCR_FILENAME)))
                {
                    Utils.CopyFile(MSVCP_FILENAME, sourcePath, sessionDir);
                    Utils.CopyFile(MSVCR_FILENAME, sourcePath, sessionDir);
                }

                // if a route guide file was generated before, delete it so that the route guide is fresh
                if (File.Exists(routeGuideFilePath))
                    File.Delete(routeGuideFilePath);

                // generate route guide file
                GenerateRouteGuideFile();
            }
            catch (UnauthorizedAccessException)
            {
                throw new Exception(string.Format("Cannot copy router executables.{0}{0}Please try again.", Environment.NewLine));
            }
            catch (FileNotFoundException)
            {
                throw new Exception(string.Format("Cannot find router executables.{0}{0}Please try to reinstall Altium Designer.", Environment.NewLine));
            }

            // The progress bar reaches 2 once the session folder and binaries are ready.
            SetProgressBarPosition(2);
            SetRoutingStatusMessage("Generating net list...");
            // Cleared before GetRouteNetList, which sets it again only when the guide yields net
            // names.
            hasRouteGuide = false;
            netList = GetRouteNetList(primitives, routeGuideFilePath);
            if (netList.Count == 0)
            {
                DXP.Utils.ShowInfo("No nets to route.", "");

                return false;
            }

            SetProgressBarPosition(8);
            SetRoutingStatusMessage("Creating command file...");

            // The board is fetched again so the command file, layers and counts use the board
            // instance current at this point.
            board = IPCB_ServerInterfaceHelper.GetPCBBoardByPath(PCB.GlobalVars.PCBServer, fileName);

            List<string> activeLayers = new List<string>();
            // With no layers passed in, routing is limited to the board's current layer, which
            // must be a signal layer. Its ID is added to the caller's layers list so that
            // ExportDSN passes it to the export.
            if (layers.Count == 0)
            {
                V7_Layer currentLayer = new V7_Layer(IPCB_BoardHelper.GetState_CurrentLayerV7(board));
                if (!currentLayer.IsSignalLayer())
                {
                    DXP.Utils.ShowInfo("Please select appropriate layer to route.", "");
                    return false;
                }
                activeLayers.Add(currentLayer.LayerToString(currentLayer, Utils.LayerPartitionToStringInternal, currentLayer.LayerConstantToString));
                layers.Add(currentLayer.ID);
            }
            else
            {// retrieve top to bottom ID list from the board
                // With layers given, the master stack is walked top to bottom, so activeLayers
                // follows stack order rather than the order of the input list. Layer IDs that are
                // not in the stack are left out.
                IPCB_MasterLayerStack masterStack = IPCB_BoardHelper.GetState_MasterStack(board);
                IPCB_LayerObjectIterator iterator = IPCB_LayerStackBaseHelper.Iterator(masterStack);
                iterator.SetBeforeFirst();
                while (iterator.Next())
                {
                    IPCB_LayerObject lo = IPCB_LayerObjectIteratorHelper.LayerObject(iterator);

                    V7_Layer currentLayer = new V7_Layer(IPCB_LayerObjectHelper.V7_LayerID(lo));
                    if (layers.Contains(currentLayer.ID))
                    {
                        activeLayers.Add(currentLayer.LayerToString(currentLayer, Utils.LayerPartitionToStringInternal, currentLayer.LayerConstantToString));
                    }
                }
            }

            // create user commands file
            scmdFile = new ScmdFile();

            // The user command file is read from the board's own folder, not from the session
            // folder.
            string scmdFileName = Path.Combine(Path.GetDirectoryName(fileName), USER_COMMANDS_FILENAME);

            // Generate receives the same netList object, and the count is checked again below in
            // case it removed nets.
            scmdFile.Generate(scmdFileName, Path.GetFileName(inputFilePath), Path.GetFileName(outputFilePath), scmdFilePath, routeGuideFilePath, netList, board, activeLayers, activeRouteLog);

            if (netList.Count == 0)
            {
                DXP.Utils.ShowInfo("No nets to route after applying ignore list.", "");

                return false;
            }

            // The pass count read from the command file sets how many PASS lines
            // HandlePassStartMessage spreads progress across.
            maxRouterPass = scmdFile.MaxPassCount;

            SetProgressBarPosition(10);
            SetRoutingStatusMessage("Initializing...");

            // Bounds are the union of the nets' bounding rectangles and must be known before
            // ExportDSN, which may inflate them.
            routeBounds = GetRouteBounds(netList);

            ExportDSN();

            // Taken after the export and before routing, so FinallizeInternal can subtract the
            // count left after routing.
            totalFromtosCount = GetFromToCount(board);
            selectionCount = scmdFile.GetSelectionCount(scmdFilePath);

            // report init time
            timings.InitializationTime = stopwatch.Elapsed;

            // Setup ends at 20, which becomes the starting base for routing progress.
            SetProgressBarPosition(20);

            return true;
        }

        /// <summary>
        /// Times the router process, then pins the progress bar at MaxRoutingPercent whether or not
        /// the router reported every pass.
        /// </summary>
        internal void Route()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            
            RouteInternal();

            // report route time
            timings.RoutingTime = stopwatch.Elapsed;

            SetProgressBarPosition(MaxRoutingPercent);
        }

        /// <summary>
        /// Imports and analyzes the routes, records their time, and then repours modified polygons
        /// only when the system options are set to always repour. The repour is outside the timed
        /// span.
        /// </summary>
        internal void Finallize()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            FinallizeInternal();
            timings.FinalizationTime = stopwatch.Elapsed;
            stopwatch.Stop();

            // repour modified polygons if the system options ask for it
            IPCB_SystemOptions options = IPCB_ServerInterfaceHelper.GetState_SystemOptions(PCB.GlobalVars.PCBServer);
            if (options != null)
            {
                TPolygonRepourMode repourMode = IPCB_SystemOptionsHelper.GetState_PolygonRepour(options);
                if (repourMode == TPolygonRepourMode.eAlwaysRepour)
                    DXP.Utils.RunCommand("PCB:ChangeObject", "ContextObject=Polygon|Action=RepourModified", IClientHelper.GetCurrentView(DXP.GlobalVars.Client));
            }
        }

        /// <summary>
        /// Runs the router executable from the session folder and streams its standard output into
        /// a NullTerminatedReader, whose line events drive ntReader_LineAddedHandler on this
        /// thread.
        /// </summary>
        private void RouteInternal()
        {
            string curDir = Directory.GetCurrentDirectory();
            try
            {
                // Routing progress starts from wherever setup left the bar, normally 20.
                routingPercent = currentPercent;

                // The working directory is switched so the relative executable name and the
                // router's own file lookups resolve inside the session folder. The finally block
                // restores it even when the run is aborted.
                Directory.SetCurrentDirectory(sessionDir);

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.Arguments = string.Empty;
                psi.FileName = ROUTER_EXE_FILENAME;
                psi.CreateNoWindow = true;
                // Shell execution must be off for the standard streams to be redirected.
                psi.UseShellExecute = false;
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;


                Process p = new Process() { StartInfo = psi };

                // One-character buffer shared by every asynchronous read. Each completed read
                // leaves its character here for the loop to pass on.
                char[] ch = new char[1];
                if (p.Start())
                {
                    Task<int> readTask = null;

                    // AbortWorker is tied to the process. Its ThrowIfAborted check after the loop
                    // turns a user abort into an exception that Run handles.
                    AbortWorker aw = AbortWorker.Start(p);

                    NullTerminatedReader nt = new NullTerminatedReader();
                    nt.LineAddedHandler += ntReader_LineAddedHandler;

                    // Polls one asynchronous single-character read at a time. While the read is
                    // pending the loop sleeps 10 ms, and when it completes the character is passed
                    // on and a new read is started. Lines are therefore handled as they arrive,
                    // with no blocking on a read that may never finish.
                    while (!p.HasExited)
                    {
                        if (readTask == null)
                            readTask = p.StandardOutput.ReadAsync(ch, 0, 1);

                        if (readTask.Status != TaskStatus.RanToCompletion)
                        {
                            Thread.Sleep(10);
                            continue;
                        }

                        nt.Add(ch[0]);
                        readTask = null;
                    }

                    aw.ThrowIfAborted();

                    // a read attempt may still be pending after the process has finished.
                    // sleep for a while then check the status to see if it's safe to finish
                    if (readTask != null)
                    {
                        // Gives a pending read 500 ms after the process exits. If it still has not
                        // completed, the method returns without flushing, so any partial line left
                        // in the reader is not handled.
                        if (readTask.Status != TaskStatus.RanToCompletion)
                            // WAY longer than it'd ever take to complete
                            Thread.Sleep(500);
                        
                        if (readTask.Status != TaskStatus.RanToCompletion)
                            return;
                        // A result above zero means a character really arrived. A zero result
                        // marks the end of the stream and adds nothing.
                        if (readTask.Result > 0)
                            nt.Add(ch[0]);
                    }


                    // Whatever output is still buffered is passed to Flush along with the
                    // collected text, so the last lines also raise events.
                    nt.Flush(p.StandardOutput.ReadToEnd());
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(curDir);
            }
        }

        /// <summary>
        /// Requires the router's .ses file. Its absence is treated as a complete failure. On
        /// success it clears any route guide before importing, because the guide primitives would
        /// otherwise stay on the board.
        /// </summary>
        private void FinallizeInternal()
        {
            SetProcessMessage("Updating with new routes");

            if (File.Exists(outputFilePath))
            {
                if (hasRouteGuide)
                    ClearRouteGuide();

                ImportSES();
            }
            else
            {
                throw new Exception("ActiveRoute failed to complete any routing.");
            }

            // Import is done at 95; glossing and net analysis fill the rest.
            SetProgressBarPosition(95);
            SetProcessMessage("Glossing");

            // no hugging for route guide, as RouteGuide prims + selection = (non-existent) hugging
            if (!hasRouteGuide)
            {
                // Glossing and the selection clear run only without a route guide. In that mode
                // ImportSES marked the new primitives as selected, and the selection is cleared
                // afterward.
                DXP.Utils.RunCommand("PCB:Gloss", "", IClientHelper.GetCurrentView(DXP.GlobalVars.Client));
                board.SelectedObjects_BeginUpdate();
                board.SelectedObjects_Clear();
                board.SelectedObjects_EndUpdate();
            }

            SetProcessMessage("Analyzing nets");
            // Analyse the nets
            foreach (IPCB_Net net in netList)
            {
                // Each routed net is analyzed again so its connection lines reflect the new copper
                // before the from-to count below.
                board.AnalyzeNet(net);
            }

            if (selectionCount == 0)
            {
                // With no selection count, the router's last reported completion rate is logged as
                // it stands.
                activeRouteLog.Add(string.Format("Completion of Selected Connections {0}", lastCompletionRate));
            }
            else
            {
                // Routed connections are the drop in from-to and connection objects since export;
                // in route guide mode selectionCount is subtracted as well. For example, 50 before
                // and 20 after with 30 selected and no guide gives 30 routed, logged as 100.0%, 30
                // selected, 30 routed and 0 failed.
                int completed = totalFromtosCount - GetFromToCount(board) - (hasRouteGuide ? selectionCount : 0);
                activeRouteLog.Add(string.Format("Completion {0:0.0}% / Selected {1} / Routed {2} / Failed {3}", (double)completed / selectionCount * 100, selectionCount, completed, selectionCount - completed));
            }
        }

        /// <summary>
        /// Sorts each router output line by its content. The check order matters: pass starts,
        /// completion rates, conflict text, post-processing, then discarded timing lines. Any other
        /// line is shown in the status bar and logged as it stands.
        /// </summary>
        private void ntReader_LineAddedHandler(object sender, LineAddedEventArgs e)
        {
            string infoString = e.Line;

            if (infoString.Equals(PreProcessPrefix))
            {
                HandlePreProcessMessage();

                return;
            }

            // The info tag is removed anywhere in the line, and surrounding whitespace is trimmed
            // before the prefix checks.
            infoString = e.Line.Replace(InfoPrefix, "").Trim();

            if (infoString.StartsWith(PassStartPrefix))
            {
                HandlePassStartMessage(infoString);
            }
            else if (infoString.StartsWith(CompletionRatePrefix))
            {
                HandleCompletionRateMessage(infoString);
            }
            else if (infoString.Contains(ConflictsPrefix))
            {
                // Conflict text is appended to the pending status message with no separator and is
                // shown with the next pass or post-processing line.
                statusMessage += infoString;
            }
            else if (infoString.StartsWith(PostProcessPrefix))
            {
                HandlePostProcessMessage(infoString);
            }
            else if (!infoString.StartsWith(TimePrefix))
            {
                SetRoutingStatusMessage(infoString);
                // update activerouter user log
                activeRouteLog.Add(infoString);
            }
        }

        private void HandlePreProcessMessage()
        {
            SetRoutingStatusMessage(PreProcessMessage);

            // Each preprocessing line advances the bar by one until the routing maximum is
            // reached. It also lifts routingPercent, so later pass interpolation starts from the
            // new base.
            if (routingPercent < MaxRoutingPercent)
                SetProgressBarPosition(++routingPercent);
        }

        /// <summary>
        /// Joins the pending status, such as a completion rate or conflicts, with the pass text.
        /// Progress then moves proportionally from routingPercent to 80. For example, with a base
        /// of 20 and 4 passes, the first PASS line gives 20, the second 35, and the fifth 80.
        /// Passes beyond maxRouterPass leave the bar unchanged.
        /// </summary>
        private void HandlePassStartMessage(string infoString)
        {
            statusMessage = string.IsNullOrEmpty(statusMessage) ? infoString : statusMessage + " - " + infoString;
            SetRoutingStatusMessage(statusMessage);

            // update activerouter user log
            activeRouteLog.Add(statusMessage);

            if (++passCounter <= maxRouterPass)
            {
                SetProgressBarPosition(routingPercent + ((MaxRoutingPercent - routingPercent) * passCounter / maxRouterPass));
            }
        }

        /// <summary>
        /// Shows and logs any pending status first, then clears it so it is not repeated. The
        /// post-processing line itself is prefixed with the last completion rate.
        /// </summary>
        private void HandlePostProcessMessage(string infoString)
        {
            if (!string.IsNullOrEmpty(statusMessage))
            {
                SetRoutingStatusMessage(statusMessage);
                activeRouteLog.Add(statusMessage);
                statusMessage = "";
            }
            infoString = string.Format("{0} - {1}", lastCompletionRate, infoString);
            SetRoutingStatusMessage(infoString);
            activeRouteLog.Add(infoString);
        }

        /// <summary>
        /// Keeps the text after "Completion rate: " up to and including the percent sign as
        /// lastCompletionRate. For example, "Completion rate: 95.5%" gives "95.5%". The status
        /// message becomes the line with the part from two characters after the percent sign
        /// through its line break replaced by a dash, so the line must contain a line break.
        /// </summary>
        private void HandleCompletionRateMessage(string infoString)
        {
            int start = infoString.IndexOf('%');
            int length = CompletionRatePrefix.Length + 1;
            if (length < start)
                lastCompletionRate = infoString.Substring(length, start - length + 1);

            int next = infoString.IndexOf(Environment.NewLine, StringComparison.OrdinalIgnoreCase);
            string strNext = infoString.Substring(start + 2, next - start);
            statusMessage = infoString.Replace(strNext, "-");
        }

        /// <summary>
        /// Runs the RouteGuide command with ClearRouteGuide set. This is done before import so the
        /// new routes do not overlap the guide primitives.
        /// </summary>
        private void ClearRouteGuide()
        {
            string arguments = string.Empty;
            DXP.Utils.SetParamterValue(ref arguments, "ClearRouteGuide", "True");

            DXP.Utils.RunCommand("PCB:RouteGuide", arguments, IClientHelper.GetCurrentView(DXP.GlobalVars.Client));
        }

        /// <summary>
        /// Brackets the session import with the server's PreProcess and the board's BeginModify,
        /// and the finally block always closes them in reverse order. After the import,
        /// ThrowIfExternal checks the .ses path for an abort signal from outside.
        /// </summary>
        private void ImportSES()
        {
            PCB.GlobalVars.PCBServer.PreProcess();
            board.BeginModify();

            try
            {
                string arguments = string.Empty;
                DXP.Utils.SetParamterValue(ref arguments, WorkerMessage, "True");
                DXP.Utils.SetParamterValue(ref arguments, "FileName", outputFilePath);
                DXP.Utils.SetParamterValue(ref arguments, "SCMDFileName", scmdFilePath);
                // select tracks, vias in ImportSession for route guide only.
                DXP.Utils.SetParamterValue(ref arguments, "SelectNewPrims", hasRouteGuide ? "False" : "True");
                // Net names are passed unchanged here, while ExportDSN passes them through
                // TrimCCT.
                DXP.Utils.SetParamterValue(ref arguments, "Nets", string.Join(";", netList.Select(n => n.GetState_Name())));

                DXP.Utils.MessageRouterSendCommandToModule("RouteCCT:ImportRouteFile", ref arguments, null);

                AbortWorker.ThrowIfExternal(outputFilePath);
            }
            finally
            {
                board.EndModify();
                PCB.GlobalVars.PCBServer.PostProcess();
            }
        }

        /// <summary>
        /// Reads the guide file for the ExportDSN route guide input. Nets come from a "#Nets = "
        /// line split on '|', and if several such lines exist the last one wins. From-pins come
        /// from the first "(pins ...))" line and to-pins from the second. It returns true only when
        /// two pin lines are found, and false when the file is missing.
        /// </summary>
        private bool GetPinsFromTosForRouteGuide(out List<string> nets, out List<string> fromPins, out List<string> toPins)
        {
            nets = null;
            fromPins = null;
            toPins = null;

            List<string> readFileResults = new List<string>();
            // if the guide file does not exists then we have a problem
            if (File.Exists(routeGuideFilePath))
            {
                readFileResults = File.ReadLines(routeGuideFilePath).ToList();
            }
            else
            {
                // return false so that the routing is aborted
                return false;
            }

            // find nets comment
            // reads something like
            // #Nets = GND
            foreach (string str in readFileResults)
            {
                if (str.StartsWith("#Nets = "))
                {
                    nets = str.Replace("#Nets = ", "").Split('|').ToList();
                }
            }

            // regex from match (pins PAD1_XXX PAD2_XXX))

            string pattern = @"\(pins (.*)\)\)";
            Regex regex = new Regex(pattern);

            foreach (string lineStr in readFileResults)
            {
                Match match = regex.Match(lineStr);
                if (match != null && match.Groups.Count == 2)
                {
                    if (fromPins == null)
                    {
                        // Pin names are split on single spaces, so the position of each pin is
                        // matched with the position of its net by GenerateRouteGuideFromTosFile.
                        fromPins = match.Groups[1].Value.Split(' ').ToList();
                    }
                    else
                    {
                        toPins = match.Groups[1].Value.Split(' ').ToList();
                        return true;
                    }
                }
            }

            return false;
        }

        // generate a temp routeguide file for dsn to use
        private bool GenerateRouteGuideFromTosFile(string filePath)
        {
            List<string> nets;
            List<string> fromPins;
            List<string> toPins;

            // The return value is not used; the null and count checks below decide success on
            // their own.
            GetPinsFromTosForRouteGuide(out nets, out fromPins, out toPins);

            // at least one element must be in each collection
            if (nets != null && fromPins != null && toPins != null &&
                nets.Count == fromPins.Count && nets.Count == toPins.Count)
            {
                List<string> lines = new List<string>();

                // Writes one "net|from|to" line for each position. For example, nets [GND], from
                // [P1] and to [P2] give the single line "GND|P1|P2".
                for (int i = 0; i < nets.Count; ++i)
                {
                    lines.Add(string.Format("{0}|{1}|{2}", nets[i], fromPins[i], toPins[i]));
                }
                File.WriteAllLines(filePath, lines);

                return File.Exists(filePath);
            }

            // failure
            return false;
        }

        /// <summary>
        /// Builds the argument string for the design export: silent mode, output and command file
        /// paths, an optional route guide file, optional inflated bounds, layer IDs and trimmed net
        /// names. ThrowIfExternal afterward checks the .dsn path for an abort signal from outside.
        /// </summary>
        private void ExportDSN()
        {
            string arguments = string.Empty;
            DXP.Utils.SetParamterValue(ref arguments, "Silent", "True");
            DXP.Utils.SetParamterValue(ref arguments, WorkerMessage, "True");

            DXP.Utils.SetParamterValue(ref arguments, "FileName", inputFilePath);
            DXP.Utils.SetParamterValue(ref arguments, "SCMDFileName", scmdFilePath);
            if (hasRouteGuide)
            {
                // The route guide input file is written beside the command file in the session
                // folder. It is passed only if it could be generated, and otherwise the export
                // runs without it.
                string arGuidePath = Path.Combine(Path.GetDirectoryName(scmdFilePath), "RouteGuideFromTos.txt");
                if (GenerateRouteGuideFromTosFile(arGuidePath))
                {
                    DXP.Utils.SetParamterValue(ref arguments, "RouteGuideFromTosFile", arGuidePath);
                }
            }
            // Unless the command file turns bounds off, the union of the net bounds is grown by
            // the configured expansion and passed as X1, Y1, X2 and Y2.
            if (!scmdFile.BoundsDisabled)
            {
                CoordRect bounds = routeBounds;
                bounds.Inflate(scmdFile.BoundsExpansion);
                DXP.Utils.SetParamterValue(ref arguments, "X1", bounds.X1.ToString());
                DXP.Utils.SetParamterValue(ref arguments, "Y1", bounds.Y1.ToString());
                DXP.Utils.SetParamterValue(ref arguments, "X2", bounds.X2.ToString());
                DXP.Utils.SetParamterValue(ref arguments, "Y2", bounds.Y2.ToString());

            }

            // Layer IDs are joined with ';'. Initialize always leaves at least one ID when it
            // succeeds.
            if (layers.Count > 0)
                DXP.Utils.SetParamterValue(ref arguments, "Layers", string.Join(";", layers));

            DXP.Utils.SetParamterValue(ref arguments, "Nets", string.Join(";", netList.Select(n => Utils.TrimCCT(n.GetState_Name()))));

            DXP.Utils.MessageRouterSendCommandToModule("RouteCCT:ExportDesignFile", ref arguments, null);
            AbortWorker.ThrowIfExternal(inputFilePath);
        }

        /// <summary>
        /// Adds to netsBag the net a primitive belongs to, if it still has connections to route.
        /// Components and polygons recurse into their signal-layer pads and regions, and
        /// differential pairs recurse into both member nets. The HashSet keeps each net once.
        /// </summary>
        private void AddNetPrim(IPCB_Primitive prim, HashSet<IPCB_Net> netsBag)
        {
            IPCB_Net net = null;

            // Checked on every call, including recursive ones, so a cancel request stops even long
            // component walks.
            AbortWorker.ThrowIfRequested();

            TObjectId id = prim.GetState_ObjectID();

            switch (id)
            {
                case TObjectId.eConnectionObject:
                    // A connection object is itself unrouted work, so its net is accepted without
                    // the connection scan below.
                    net = prim.GetState_Net();
                    break;
                case TObjectId.eNetObject:
                    net = prim as IPCB_Net;
                    break;
                case TObjectId.eComponentObject:
                case TObjectId.ePolyObject:
                    IPCB_Group groupComp = prim as IPCB_Group;
                    IPCB_GroupIterator iterComp = groupComp.GroupIterator_Create();
                    iterComp.AddFilter_ObjectSet(GroupFilterObjSet);
                    iterComp.AddFilter_LayerSet(PCBConstant.V6SignalLayersSet);
                    IPCB_Primitive primComp = iterComp.FirstPCBObject();

                    while (primComp != null)
                    {
                        AddNetPrim(primComp, netsBag);
                        primComp = iterComp.NextPCBObject();
                    }
                    break;
                case TObjectId.eDifferentialPairObject:
                    IPCB_DifferentialPair diffPair = prim as IPCB_DifferentialPair;
                    AddNetPrim(diffPair.GetState_PositiveNet(), netsBag);
                    AddNetPrim(diffPair.GetState_NegativeNet(), netsBag);
                    break;
                default:
                    // Any other primitive counts only when it is electrical and belongs to a net;
                    // everything else is ignored.
                    if (prim.GetState_IsElectricalPrim() && prim.GetState_InNet())
                    {
                        net = prim.GetState_Net();
                    }
                    break;
            }

            // no net, no go
            if (net == null)
                return;

            // skip nets without connections to route
            if (id != TObjectId.eConnectionObject)
            {
                // Nets reached some other way are kept only if they still contain a connection
                // object on a signal layer. The first one found ends the scan.
                bool hasValidRouteConnection = false;

                IPCB_Group group = net;
                IPCB_GroupIterator iter = group.GroupIterator_Create();
                iter.AddFilter_ObjectSet(ConnectionFilterObjSet);
                iter.AddFilter_LayerSet(PCBConstant.V6SignalLayersSet);
                IPCB_Primitive prim2 = iter.FirstPCBObject();
                while (prim2 != null)
                {
                    TObjectId id2 = prim2.GetState_ObjectID();
                    {
                        if (id2 == TObjectId.eConnectionObject)
                        {
                            hasValidRouteConnection = true;
                            break;
                        }
                    }

                    prim2 = iter.NextPCBObject();
                }
                // The iterator is destroyed once the scan ends, including after an early break.
                group.GroupIterator_Destroy(ref iter);

                if (!hasValidRouteConnection)
                    return;
            }

            netsBag.Add(net);
        }

        /// <summary>
        /// Walks all net objects on the board and adds those whose names appear in netNames. Names
        /// with no matching net are ignored.
        /// </summary>
        private void RetrieveNetsFromName(IPCB_Board board, IEnumerable<string> netNames, HashSet<IPCB_Net> nets)
        {
            IPCB_BoardIterator iter = board.BoardIterator_Create();
            try
            {
                TObjectSet set = new TObjectSet { TObjectId.eNetObject };
                iter.AddFilter_AllLayers();
                iter.AddFilter_ObjectSet(set);
                IPCB_Primitive prim = iter.FirstPCBObject();
                while (prim != null)
                {
                    IPCB_Net net = prim as IPCB_Net;
                    if (net != null && netNames.Contains(net.GetState_Name()))
                    {
                        nets.Add(net);
                    }

                    prim = iter.NextPCBObject();
                }
            }
            finally
            {
                board.BoardIterator_Destroy(ref iter);
            }
        }

        /// <summary>
        /// Get net list from route guide (prio) or user selection
        /// </summary>
        public List<IPCB_Net> GetRouteNetList(List<IPCB_Primitive> primitives, string routeGuideFilePath)
        {
            HashSet<IPCB_Net> results = new HashSet<IPCB_Net>();

            // if route guide exists, regard it as a selection
            List<string> lines;
            // Filled from the guide file. When reading succeeds, its net names replace the
            // selection as the source of nets.
            List<string> netNames;

            if (Utils.ReadRouteGuide(routeGuideFilePath, out lines, out netNames))
            {
                // Set as soon as the guide reads successfully. It stays set even when no board net
                // matches and the selection fallback below is used.
                hasRouteGuide = true;
                RetrieveNetsFromName(board, netNames, results);
            }

            // if nothing was found above, fall back to the selection
            if (results.Count() == 0)
            {
                foreach (var primitive in primitives)
                {
                    AddNetPrim(primitive, results);
                }
            }

            // The HashSet removes nets reached more than once, for example by a pad and its
            // component; the list order is the set's order.
            return results.ToList();
        }

        /// <summary>
        /// Returns the union of the bounding rectangles of all nets to route. It is used only for
        /// the optional bounds in ExportDSN.
        /// </summary>
        private CoordRect GetRouteBounds(List<IPCB_Net> nets)
        {
            CoordRect bounds = new CoordRect();
            foreach (IPCB_Net net in nets)
            {
                bounds.Union(net.GetState_BoundingRectangle());
            }
            return bounds;
        }

        /// <summary>
        /// Counts both from-to and connection objects on every layer. FinallizeInternal compares
        /// this count before export and after net analysis to find how many connections were
        /// routed.
        /// </summary>
        private int GetFromToCount(IPCB_Board board)
        {
            int frtoCount = 0;
            IPCB_BoardIterator iter = board.BoardIterator_Create();
            try
            {
                TObjectSet set = new TObjectSet { TObjectId.eFromToObject, TObjectId.eConnectionObject };
                iter.AddFilter_AllLayers();
                iter.AddFilter_ObjectSet(set);

                IPCB_Primitive prim = iter.FirstPCBObject();
                while (prim != null)
                {
                    ++frtoCount;
                    prim = iter.NextPCBObject();
                }
            }
            finally
            {
                board.BoardIterator_Destroy(ref iter);
            }

            return frtoCount;
        }
    }
}
