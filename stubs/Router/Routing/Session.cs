// Stand-in for the router's routing: reads the command file and the design file, routes each selected from-to as
// one straight wire on the first usable layer where it crosses no wire of another net, and writes the session file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Router
{
    /// <summary>
    /// Run reads the command file into settings and then the design file into layers, wires and
    /// selected from-tos, reporting PREPROCESS| once for each from-to kept. It routes in passes
    /// until every from-to is placed, the pass count is reached or a pass places nothing, and sends
    /// each step through the report callback. It returns 1 without routing when the design file is
    /// missing, and 0 otherwise.
    /// </summary>
    public class Session
    {
        class Wire
        {
            public string Net, Layer;
            public long X1, Y1, X2, Y2;
        }

        readonly Action<string> report;

        public Session(Action<string> report)
        {
            this.report = report;
        }

        public int Run(string commandFile)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            string designFile = null, sessionFile = null;
            int passCount = 1;
            var usableLayers = new List<string>();
            List<string> selectedNets = null;
            foreach (string line in File.ReadAllLines(commandFile))
            {
                string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (line.StartsWith("openfile "))
                    designFile = line.Substring(9).Trim();
                else if (line.StartsWith("set route pass "))
                    passCount = int.Parse(w[3]);
                else if (line.StartsWith("set route_type ") && w[2] == "all")
                    usableLayers.Clear();
                else if (line.StartsWith("set route_type ") && w[3] == "none")
                    usableLayers.Add(w[2]);
                else if (line.StartsWith("select nets "))
                    selectedNets = w.Skip(2).ToList();
                else if (line.StartsWith("ses_output "))
                    sessionFile = line.Substring(11).Trim();
            }
            if (designFile == null || !File.Exists(designFile))
            {
                report("<INFO>Cannot open design file " + designFile);
                return 1;
            }

            var layers = new List<string>();
            var wires = new List<Wire>();
            var fromTos = new List<Wire>();
            string area = "<INFO>Routing area: whole board";
            foreach (string line in File.ReadAllLines(designFile))
            {
                string[] w = line.Split(' ');
                if (w[0] == "layer")
                    layers.Add(w[1]);
                else if (w[0] == "boundary")
                    area = "<INFO>Routing area " + string.Join(" ", w.Skip(1));
                else if (w[0] == "wire")
                    wires.Add(new Wire { Net = w[1], Layer = w[2], X1 = long.Parse(w[3]), Y1 = long.Parse(w[4]), X2 = long.Parse(w[5]), Y2 = long.Parse(w[6]) });
                else if (w[0] == "fromto" && (selectedNets == null || selectedNets.Contains(w[1])))
                {
                    report("PREPROCESS|");
                    fromTos.Add(new Wire { Net = w[1], X1 = long.Parse(w[3]), Y1 = long.Parse(w[4]), X2 = long.Parse(w[6]), Y2 = long.Parse(w[7]) });
                }
            }
            report(area);

            var routed = new List<Wire>();
            for (int pass = 1; pass <= passCount && routed.Count < fromTos.Count; pass++)
            {
                report(string.Format("<INFO>PASS {0} of {1}", pass, passCount));
                int before = routed.Count;
                foreach (Wire fromTo in fromTos.Where(f => f.Layer == null))
                {
                    fromTo.Layer = layers.Where(usableLayers.Contains).FirstOrDefault(l => !wires.Any(w => w.Layer == l && w.Net != fromTo.Net && Crosses(w, fromTo)));
                    if (fromTo.Layer != null)
                    {
                        wires.Add(fromTo);
                        routed.Add(fromTo);
                    }
                }
                int unrouted = fromTos.Count - routed.Count;
                report(string.Format("<INFO>Completion rate: {0}% ({1}/{2})\r\nUnrouted: {3}", fromTos.Count == 0 ? 100 : 100 * routed.Count / fromTos.Count, routed.Count, fromTos.Count, unrouted));
                report(string.Format("<INFO>Conflicts: {0}", unrouted));
                if (routed.Count == before)
                    break;
            }

            File.WriteAllLines(sessionFile, routed.Select(w => string.Join(" ", "wire", w.Net, w.Layer, w.X1, w.Y1, w.X2, w.Y2)));
            report(string.Format("<INFO>Post-processing: {0} wires written to {1}", routed.Count, sessionFile));
            report(string.Format("<INFO>time: {0:0.00} s", stopwatch.Elapsed.TotalSeconds));
            return 0;
        }

        static long Side(Wire w, long x, long y)
        {
            return Math.Sign((w.X2 - w.X1) * (y - w.Y1) - (w.Y2 - w.Y1) * (x - w.X1));
        }

        // true when the two segments meet, touching included
        static bool Crosses(Wire a, Wire b)
        {
            return Math.Max(a.X1, a.X2) >= Math.Min(b.X1, b.X2) && Math.Max(b.X1, b.X2) >= Math.Min(a.X1, a.X2) &&
                Math.Max(a.Y1, a.Y2) >= Math.Min(b.Y1, b.Y2) && Math.Max(b.Y1, b.Y2) >= Math.Min(a.Y1, a.Y2) &&
                Side(a, b.X1, b.Y1) * Side(a, b.X2, b.Y2) <= 0 && Side(b, a.X1, a.Y1) * Side(b, a.X2, a.Y2) <= 0;
        }
    }
}
