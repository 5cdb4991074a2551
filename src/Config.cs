/*
 * Reads switches from the settings ini, rescanning the whole file on every property access. Each
 * matching line overwrites the result, so the last matching line wins.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace ActiveRoute
{
    public class Config
    {
        public static bool UsePipe {
            get {
                bool result = false;
                ReadConfigIni((key, value) => {
                    // Keys and values are compared exactly, with no trimming, so a line such as
                    // "RouteMethod = Pipe" does not match.
                    if(key == "RouteMethod") {
                        result = value == "Pipe";
                    }
                });
                return result;
            }
        }

        public static bool ConvertSpecctraRules {
            get {
                bool result = false;
                ReadConfigIni((key, value) => {
                    if(key == "Convert Specctra Rules") {
                        result = value == "True";
                    }
                });
                return result;
            }
        }

        static void ReadConfigIni(KeyValueAct act)
        {
            // If the settings file is missing, the StreamReader constructor throws before any line
            // is read.
            var sr = new StreamReader(GlobalEnv.SettingsPath);

            string strLine = sr.ReadLine();
            while (strLine != null) {
                // Lines starting with ";" or "#" are treated as comments.
                if (!(strLine.StartsWith(";") || strLine.StartsWith("#"))) {
                    // The greedy key group splits at the last "=", so "a=b=c" yields the key "a=b"
                    // and the value "c".
                    Regex r = new Regex(@"^(?<Key>.+)=(?<Value>.+)$");
                    Match m = r.Match(strLine);

                    if (m.Success) {
                        act(m.Groups["Key"].Value, m.Groups["Value"].Value);
                    }
                }

                strLine = sr.ReadLine();
            }

            sr.Close();
        }

        delegate void KeyValueAct(string key, string value);
    }
}
