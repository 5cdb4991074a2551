/*
 * Shared helpers for the plugin. They copy files, write to the host's message panel, detect an
 * Escape-key abort through Win32 calls, name layer partitions, escape net names for the router and
 * read a route guide file. The message helpers do nothing when the workspace or its messages
 * manager is unavailable. ReadRouteGuide and TrimCCT feed ScmdFile.Generate, which writes the
 * guide lines and the escaped net names into the command script.
 */
using DXP;
using PCB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace ActiveRoute
{
    static partial class Utils
    {
        /// <summary>
        /// ExtractBoxExpansionValue multiplies template values by this; it holds the same number as
        /// k1Mil.
        /// </summary>
        public const int InternalUnits = 10000;
        public const int k1Mil = 10000;

        /// <summary>
        /// These three user32 imports let IsAbortRequested poll the Escape key and read the title
        /// of the foreground window.
        /// </summary>
        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(Keys vKey);

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);


        internal static void CopyFile(string filename, string sourceDir, string destDir)
        {
            // Keeps the file name and overwrites any existing copy in destDir; a missing source
            // throws.
            File.Copy(Path.Combine(sourceDir, filename), Path.Combine(destDir, filename), true);
        }

        internal static void CopyFileIfPresent(string sourceName, string sourceDir, string destName, string destDir)
        {
            // Allows a rename during the copy and skips a missing source without error; an
            // existing destination is overwritten.
            if (File.Exists(Path.Combine(sourceDir, sourceName)))
            {
                File.Copy(Path.Combine(sourceDir, sourceName), Path.Combine(destDir, destName), true);
            }
        }

        internal static bool TryGetMessageManager(out IDXPMessagesManager messageManager)
        {
            // Returns false with messageManager null when there is no workspace, and also false
            // when the workspace returns no manager.
            messageManager = null;
            var workSpace = DXP.GlobalVars.DXPWorkSpace;
            if (workSpace == null) return false;
            messageManager = workSpace.DM_MessagesManager();
            return messageManager != null;
        }

        internal static void LogMessage(string text, string filename)
        {
            if (TryGetMessageManager(out IDXPMessagesManager messageManager))
            {
                // Each message is logged as Information with ActiveRoute as its source and the
                // given filename attached.
                messageManager.AddMessage("Information", text, "ActiveRoute", filename, "", "", 3, false, "", "");
            }
        }

        internal static void LogMessages(List<string> text, string filename)
        {
            if (TryGetMessageManager(out IDXPMessagesManager messageManager))
            {
                // BeginUpdate and EndUpdate bracket the loop so all lines are added in one batch;
                // an empty list still makes both calls.
                messageManager.BeginUpdate();
                foreach (var line in text)
                {
                    messageManager.AddMessage("Information", line, "ActiveRoute", filename, "", "", 3, false, "", "");
                }
                messageManager.EndUpdate();
            }
        }

        internal static bool IsAbortRequested()
        {
            string title = GetActiveWindowTitle();
            // Escape alone counts when the foreground window has no readable title; otherwise it
            // counts only when that title starts with "Altium Designer", so Escape pressed in
            // other applications is ignored.
            if(string.IsNullOrEmpty(title)) return IsEscPressed();
            return IsEscPressed() && title.StartsWith("Altium Designer");
        }

        internal static bool IsEscPressed()
        {
            // Any nonzero state counts, so both a key held down and a key pressed since the
            // previous query report true.
            return (GetAsyncKeyState(Keys.Escape) != 0);
        }

        static string GetActiveWindowTitle()
        {
            // Titles longer than 255 characters are cut off, which does not affect the prefix test
            // in IsAbortRequested.
            const int nChars = 256;
            StringBuilder text = new StringBuilder(nChars);
            IntPtr handle = GetForegroundWindow();

            // GetWindowText returns the number of characters copied; a result of 0, for no window
            // or an empty title, becomes null.
            if (GetWindowText(handle, text, nChars) > 0)
            {
                return text.ToString();
            }
            return null;
        }

        /// <summary>
        /// Maps each listed partition to a fixed name, and the two coverlay entries carry a Layer
        /// suffix; any unlisted value throws.
        /// </summary>
        internal static string LayerPartitionToStringInternal(TLayerPartition l)
        {
            string layerString;
            switch (l)
            {
                case TLayerPartition.ePartitionNoLayer:
                    layerString = "NoLayer";
                    break;
                case TLayerPartition.ePartitionTopLayer:
                    layerString = "TopLayer";
                    break;
                case TLayerPartition.ePartitionMidLayer:
                    layerString = "MidLayer";
                    break;
                case TLayerPartition.ePartitionBottomLayer:
                    layerString = "BottomLayer";
                    break;
                case TLayerPartition.ePartitionInternalPlane:
                    layerString = "InternalPlane";
                    break;
                case TLayerPartition.ePartitionMechanicalLayer:
                    layerString = "MechanicalLayer";
                    break;
                case TLayerPartition.ePartitionTopOverlay:
                    layerString = "TopOverlay";
                    break;
                case TLayerPartition.ePartitionBottomOverlay:
                    layerString = "BottomOverlay";
                    break;
                case TLayerPartition.ePartitionTopPaste:
                    layerString = "TopPaste";
                    break;
                case TLayerPartition.ePartitionBottomPaste:
                    layerString = "BottomPaste";
                    break;
                case TLayerPartition.ePartitionTopSolder:
                    layerString = "TopSolder";
                    break;
                case TLayerPartition.ePartitionBottomSolder:
                    layerString = "BottomSolder";
                    break;
                case TLayerPartition.ePartitionDrillGuide:
                    layerString = "DrillGuide";
                    break;
                case TLayerPartition.ePartitionKeepOut:
                    layerString = "KeepOut";
                    break;
                case TLayerPartition.ePartitionDrillDrawing:
                    layerString = "DrillDrawing";
                    break;
                case TLayerPartition.ePartitionMultiLayer:
                    layerString = "MultiLayer";
                    break;
                case TLayerPartition.ePartitionConnectLayer:
                    layerString = "ConnectLayer";
                    break;
                case TLayerPartition.ePartitionPadHoleLayer:
                    layerString = "PadHoleLayer";
                    break;
                case TLayerPartition.ePartitionViaHoleLayer:
                    layerString = "ViaHoleLayer";
                    break;
                case TLayerPartition.ePartitionTopPadMaster:
                    layerString = "TopPadMaster";
                    break;
                case TLayerPartition.ePartitionBottomPadMaster:
                    layerString = "BottomPadMaster";
                    break;
                case TLayerPartition.ePartitionTopCoverlayOutline:
                    layerString = "TopCoverlayOutlineLayer";
                    break;
                case TLayerPartition.ePartitionBottomCoverlayOutline:
                    layerString = "BottomCoverlayOutlineLayer";
                    break;
                default:
                    throw new Exception("Layer partition is not found");
            }
            return layerString;
        }
        /// <summary>
        /// Escape spaces and parentheses in string value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string TrimCCT(string value)
        {
            // For example "NET (A) 1" becomes "NET~SP~~LP~A~RP~~SP~1"; a null value throws.
            return value.Replace(" ", "~SP~").Replace("(", "~LP~").Replace(")", "~RP~");
        }
        /// <summary>
        /// Extract Route Guide data from file if found.
        /// </summary>
        /// <param name="lines">lines</param>
        /// <param name="netNames">list of net names from first line</param>
        /// <returns>True if found</returns>
        public static bool ReadRouteGuide(string fileName, out List<string> lines, out List<string> netNames)
        {
            lines = null;
            netNames = null;
            // A missing or null path returns false with both outputs null.
            if (File.Exists(fileName))
            {
                lines = File.ReadLines(fileName).ToList();
                // An empty file, or one without the header, also returns false, but lines has
                // already been filled by then.
                if (lines.Count > 0)
                {
                    var line0 = lines.ElementAt(0);
                    if (line0.StartsWith("#Nets = "))
                    {
                        line0 = line0.Replace("#Nets = ", "");
                        // The header line stays in lines, and "#Nets = A|B" gives the net names A
                        // and B.
                        netNames = line0.Split(new char[] { '|' }).ToList();
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
