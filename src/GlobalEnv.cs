/*
 * Finds the directory of the executing assembly and the settings ini inside it, caching both paths
 * after first use. CheckTools stops the run when the ini is absent: it shows a message, opens a
 * download page, then throws OperationCanceledException.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Windows.Forms;

namespace ActiveRoute
{
    public static class GlobalEnv
    {
        private static string _toolPath = null;
        private static string _settingsPath = null;

        public static string ToolPath {
            get
            {
                if (string.IsNullOrEmpty(_toolPath)) {
                    _toolPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
                }
                return _toolPath;
            }
        }

        public static string SettingsPath {
            get
            {
                if (string.IsNullOrEmpty(_settingsPath)) {
                    _settingsPath = Path.Combine(ToolPath, "Freerouter.specctra.ini");
                }
                return _settingsPath;
            }
        }

        public static void CheckTools()
        {
            if (!File.Exists(SettingsPath)) {
                MessageBox.Show("Put the tools to:" + SettingsPath
                                , "The tools are not found for the Active route"
                                , MessageBoxButtons.OK
                                , MessageBoxIcon.Information);
                // Process.Start hands the URL to the shell's default handler, which is normally a
                // browser.
                Process.Start("http://www.freerouting.net/invoke-freerouting/downloading-the-three-tools/");
                throw new OperationCanceledException();
            }
        }
    }
}
