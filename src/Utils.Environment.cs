/*
 * Part of Utils that builds the abort-request file path inside the tool directory. It also reports
 * whether the process runs interactively on Windows.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ActiveRoute
{
    static partial class Utils
    {
        static string _stopRequestFileName = null;
        static public string AbortRequestFilename {
            get {
                if (_stopRequestFileName == null) {
                    // The path is built once and cached; this only forms the path and does not
                    // check that the file exists.
                    _stopRequestFileName = Path.Combine(GlobalEnv.ToolPath, "abortRequest");
                }

                return _stopRequestFileName;
            }
        }

        internal static bool IsGuiAndAvailable()
        {
            var platform = Environment.OSVersion.Platform;
            // Returns true only for a user-interactive session on the Win32NT or Win32Windows
            // platform.
            return Environment.UserInteractive &&
                (platform == PlatformID.Win32NT || platform == PlatformID.Win32Windows);
        }
    }
}
