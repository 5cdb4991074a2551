/*
 * Builds the command script for an external autorouter and reads counts back from a written
 * script. Generate writes fixed settings and per-layer route types, then loads the template file
 * into a ScmdTemplate. The bounds, ignored-net and pass-count helpers pull values out of that
 * template and strip some of its lines before the rest are copied in. Plane nets and nets with
 * many pins are removed from the caller's net list before that list feeds the selection command.
 * ScmdTemplate finds a command by prefix, searching from the last line, and can delete the line it
 * finds.
 */
using PCB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ActiveRoute
{
    class ScmdFile
    {
        const string BOX_DISABLE_COMMAND = "disable_box";
        const string BOX_EXPAND_COMMAND = "expand_box";
        const string IGNORE_NET_COMMAND = "ignore net";
        const string IGNORE_PLANE_NETS_COMMAND = "ignore plane nets";
        const string SET_ROUTE_PASS_COMMAND = "set route pass";
        const string SELECT_NETS_COMMAND = "select nets";
        const string SELECT_FROMTO_COMMAND = "select fromto";
        const string ROUTE_GUIDE_PINS_COMMAND = "define (pin_class autoassign class1 (pins ";
        /// <summary>
        /// Used when the template has no usable expand_box line; it equals 400 times InternalUnits,
        /// the same result that expand_box 400 would give.
        /// </summary>
        const int DEFAULT_BOX_EXPANSION = 4000000;
        /// <summary>
        /// Written as the pass count in every script, and returned by MaxPassCount when the
        /// template gives no integer value.
        /// </summary>
        const int DEFAULT_ROUTE_PASS_COUNT = 150;
        /// <summary>
        /// Nets with more pins than this are taken out of routing.
        /// </summary>
        const int MAX_PINS_IN_NET_LIMIT = 20;

        /// <summary>
        /// Set by Generate, in board units, from the template's expand_box value or from the
        /// default.
        /// </summary>
        public int BoundsExpansion { get; set; }
        /// <summary>
        /// True when the template had a disable_box line; that line is then removed from the
        /// script.
        /// </summary>
        public bool BoundsDisabled { get; set; }
        public bool HasSelection { get; private set;}
        /// <summary>
        /// Valid only after Generate has run; before that it is 0.
        /// </summary>
        public int MaxPassCount { get { return maxRouterPassCount; } }

        int maxRouterPassCount;

        /// <summary>
        /// Callers should expect netList to shrink, because ignored nets are removed from it, and
        /// routeLog gains one entry per net skipped for its pin count. Any failure inside,
        /// including file I/O, is rethrown as one generic exception.
        /// </summary>
        public void Generate(string templateFilePath, string inputFileName, string outputFileName, string commandFilePath, string guidePathFile, List<IPCB_Net> netList, IPCB_Board board, List<string> layerNames, List<string> routeLog)
        {
            try
            {
                var scmdEngine = new StringBuilder();
                //Specify files
                scmdEngine.AppendLine($"openfile {inputFileName}");
                scmdEngine.AppendLine();
                //General settings
                scmdEngine.AppendLine("protect net");
                scmdEngine.AppendLine("set via_grid off");
                scmdEngine.AppendLine("set noViaRouteType on");
                scmdEngine.AppendLine("disable escape_from_rectangle_pin");
                // The default pass count is always written here; a set route pass line in the
                // template is kept and written further down, after this line.
                scmdEngine.AppendLine($"{SET_ROUTE_PASS_COMMAND} {DEFAULT_ROUTE_PASS_COUNT}");
                scmdEngine.AppendLine();
                //Configure layers
                scmdEngine.AppendLine("set route_type all off");
                foreach (string layerName in layerNames)
                {
                    // Every named layer gets its own route_type line, written after the global
                    // all-off line.
                    scmdEngine.AppendLine($"set route_type {layerName} none");
                }
                scmdEngine.AppendLine();
                //Extract template
                var templateCommands = new ScmdTemplate();
                if (File.Exists(templateFilePath))
                {
                    // Blank lines and lines starting with # are dropped. A missing template file
                    // leaves the list empty, so all defaults apply.
                    templateCommands.AddRange(File.ReadAllLines(templateFilePath).Where(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith(@"#")));
                }
                //Generate routing bounds
                HandleBounds(templateCommands);
                //Handle ignored nets
                HandleIgnoreNets(templateCommands, netList, board, routeLog);
                //Read RouterPassCount
                maxRouterPassCount = ExtractRoutePassValue(templateCommands);
                //Write to file
                foreach (var command in templateCommands)
                {
                    // By this point the expand_box, disable_box and ignore net lines have been
                    // removed from the template, so only the remaining commands are copied, in
                    // file order.
                    scmdEngine.AppendLine(command);
                }
                //Create selected nets command if file exists
                List<string> lines;
                List<string> netNames;

                // When a route guide file starts with the #Nets header, the remaining nets are
                // selected by escaped name and every guide line, header included, is appended;
                // otherwise a bare select fromto line is written.
                if (Utils.ReadRouteGuide(guidePathFile, out lines, out netNames))
                {
                    // Uses netList as filtered by HandleIgnoreNets, not the names in the guide
                    // header.
                    scmdEngine.AppendLine(SELECT_NETS_COMMAND + " " + string.Join(" ", netList.Select(x => Utils.TrimCCT(x.GetState_Name()))));
                    scmdEngine.AppendLine(string.Join(Environment.NewLine, lines));
                }
                else
                {
                    scmdEngine.AppendLine(SELECT_FROMTO_COMMAND);
                    scmdEngine.AppendLine();
                }
                scmdEngine.AppendLine("route");
                //Routing
                scmdEngine.AppendLine("ses_output " + outputFileName);
                // Save command file
                File.WriteAllText(commandFilePath, scmdEngine.ToString());
            }
            catch
            {
                throw new Exception("Cannot create Scmd file.");
            }
        }

        /// <summary>
        /// Reads a script back and returns a count from the first line that matches either prefix,
        /// or 0 when no line does. For the pin class line it strips the prefix and counts
        /// space-separated tokens, so "define (pin_class autoassign class1 (pins A B C))" gives 3.
        /// </summary>
        public int GetSelectionCount(string scmdFilePath)
        {
            var lines = File.ReadAllLines(scmdFilePath);
            foreach (var line in lines)
            {
                if (line.StartsWith(SELECT_FROMTO_COMMAND))
                {
                    // Counts opening parentheses; a bare select fromto line, as Generate writes
                    // it, yields 0.
                    return line.Count(c => c == '(');
                }
                else if (line.StartsWith(ROUTE_GUIDE_PINS_COMMAND))
                {
                    return line.Replace(ROUTE_GUIDE_PINS_COMMAND, "").Split(' ').Length;
                }
            }
            return 0;
        }

        void HandleBounds(ScmdTemplate templateCommands)
        {
            // Both values come from template lines that are removed here, so neither command
            // reaches the script.
            BoundsExpansion = ExtractBoxExpansionValue(templateCommands);
            BoundsDisabled = templateCommands.IsParameterExists(BOX_DISABLE_COMMAND);
        }

        /// <summary>
        /// Lazily yields the upper-cased net name of each split plane on internal planes 1 to 16,
        /// or an empty string for a plane without a net. The board iterator is destroyed only once
        /// enumeration runs past the last object, so callers must read the sequence to the end.
        /// </summary>
        IEnumerable<string> InternalPlaneNets(IPCB_Board board)
        {
            var iter = board.BoardIterator_Create();
            iter.AddFilter_ObjectSet(new TObjectSet { TObjectId.eSplitPlaneObject });
            iter.AddFilter_LayerSet(new TV6_LayerSet
            {
                TV6_Layer.eV6_InternalPlane1,
                TV6_Layer.eV6_InternalPlane2,
                TV6_Layer.eV6_InternalPlane3,
                TV6_Layer.eV6_InternalPlane4,
                TV6_Layer.eV6_InternalPlane5,
                TV6_Layer.eV6_InternalPlane6,
                TV6_Layer.eV6_InternalPlane7,
                TV6_Layer.eV6_InternalPlane8,
                TV6_Layer.eV6_InternalPlane9,
                TV6_Layer.eV6_InternalPlane10,
                TV6_Layer.eV6_InternalPlane11,
                TV6_Layer.eV6_InternalPlane12,
                TV6_Layer.eV6_InternalPlane13,
                TV6_Layer.eV6_InternalPlane14,
                TV6_Layer.eV6_InternalPlane15,
                TV6_Layer.eV6_InternalPlane16,
            });
            var iObject = iter.FirstPCBObject();
            while (iObject != null)
            {
                var splitPlane = iObject as IPCB_SplitPlane;
                var net = splitPlane.GetState_Net();
                var netName = net != null ? net.GetState_Name() : "";
                netName = !string.IsNullOrEmpty(netName) ? netName.ToUpper() : "";
                yield return netName;
                iObject = iter.NextPCBObject();
            }
            board.BoardIterator_Destroy(ref iter);
        }

        /// <summary>
        /// Collects names to ignore from the template's ignore net line, from plane nets and from
        /// nets over the pin limit, all upper-cased and without duplicates, then removes matching
        /// nets from netList. Only the pin-limit nets are logged; plane nets and nets named in the
        /// template are dropped without a log entry.
        /// </summary>
        void HandleIgnoreNets(ScmdTemplate templateCommands, List<IPCB_Net> netList, IPCB_Board board, List<string> routeLog)
        {
            //extract from commands
            var ignoredNetNames = ExtractIgnoredNetNamesValue(templateCommands);
            //find internal planes
            var internalPlaneNets = InternalPlaneNets(board);
            // This foreach reads the whole sequence, which also lets InternalPlaneNets release its
            // board iterator.
            foreach (var net in internalPlaneNets.Where(netName => !string.IsNullOrEmpty(netName) && !ignoredNetNames.Contains(netName)))
            {
                ignoredNetNames.Add(net);
            }
            //find nets with pins>20
            var netsWithOver20Pins = new List<string>();
            foreach (var net in netList)
            {
                var pinCount = net.GetState_PinCount();
                if (pinCount > MAX_PINS_IN_NET_LIMIT)
                {
                    string netName = net.GetState_Name().ToUpper();
                    if (!netsWithOver20Pins.Contains(netName))
                        netsWithOver20Pins.Add(netName);
                    // A net that is both a plane net and over the limit is added once but is still
                    // logged.
                    if (!ignoredNetNames.Contains(netName))
                        ignoredNetNames.Add(netName);
                }
            }
            if (ignoredNetNames.Any())
            {
                routeLog.AddRange(netsWithOver20Pins.Select(s => $"Selected net {s} ignored because it is either a plane net or has > 20 pins."));
                // Net names are upper-cased before comparison, so matching ignores case.
                netList.RemoveAll(x => ignoredNetNames.Contains(x.GetState_Name().ToUpper()));
            }
        }

        /// <summary>
        /// The set route pass line is left in the template so it is still written to the script; a
        /// missing line or a non-integer value such as "set route pass many" yields 150.
        /// </summary>
        int ExtractRoutePassValue(ScmdTemplate templateCommands)
        {
            string value;
            if (templateCommands.TryExtractParameterValue(SET_ROUTE_PASS_COMMAND, out value, remove: false) &&
                int.TryParse(value, out int result))
            {
                return result;
            }
            else
            {
                return DEFAULT_ROUTE_PASS_COUNT;
            }
        }

        int ExtractBoxExpansionValue(ScmdTemplate templateCommands)
        {
            string value;
            if (templateCommands.TryExtractParameterValue(BOX_EXPAND_COMMAND, out value, remove: true) &&
                int.TryParse(value, out int result))
            {
                // Template values are multiplied by InternalUnits, so expand_box 50 gives 500000.
                return result * Utils.InternalUnits;
            }
            else
            {
                return DEFAULT_BOX_EXPANSION;
            }
        }

        List<string> ExtractIgnoredNetNamesValue(ScmdTemplate templateCommands)
        {
            var names = new List<string>();
            string value;
            // Names are split on single spaces after upper-casing, so "ignore net gnd vcc" gives
            // GND and VCC; only the last such line is read and removed.
            if (templateCommands.TryExtractParameterValue(IGNORE_NET_COMMAND, out value, remove: true))
            {
                names.AddRange(value.ToUpper().Split(' '));
            }
            return names;
        }
    }


    /// <summary>
    /// A list of template lines that can look up a command by prefix and can delete the matching
    /// line.
    /// </summary>
    class ScmdTemplate : List<string>
    {
        public bool TryExtractParameterValue(string param, out string value, bool remove = true)
        {
            value = string.Empty;
            // Scanning from the end makes the last matching line win, and at most one line is
            // removed.
            for (int i = this.Count - 1; i >= 0; i--)
            {
                string line = this[i].Trim();
                if (line.StartsWith(param))
                {
                    // Lines are trimmed before matching, so "  set route pass 200 " gives "200";
                    // value stays empty when no line matches.
                    value = line.Substring(param.Length).Trim();
                    if (remove)
                    {
                        this.RemoveAt(i);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes the found line by default; HandleBounds relies on this to drop disable_box.
        /// </summary>
        public bool IsParameterExists(string param, bool remove = true)
        {
            string value;
            return this.TryExtractParameterValue(param, out value, remove);
        }
    }

}
