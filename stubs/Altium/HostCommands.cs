// Stand-in for the Altium commands that ActiveRouter runs: the route guide, gloss, repour, and the Specctra
// export and import of the stand-in router's design (.dsn) and session (.ses) files.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DXP;

namespace PCB
{
    internal static class HostCommands
    {
        internal static void Run(string command, string parameters, IServerDocument view)
        {
            Host.Show(string.Format("Command: {0} {1}", command, parameters));
            var args = parameters.Split('|').Where(a => a.Contains('=')).ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1));
            IPCB_Board board = IPCB_ServerInterfaceHelper.GetPCBBoardByPath(GlobalVars.PCBServer, view.GetFileName());
            var fromTos = board.Objects.Where(p => p.ObjectId == TObjectId.eFromToObject).ToList();
            if (command == "PCB:RouteGuide" && args.ContainsKey("PathFile") && fromTos.Count > 0)
            {
                File.WriteAllLines(args["PathFile"], new[]
                {
                    "#Nets = " + string.Join("|", fromTos.Select(f => f.Net.Name)),
                    "define (pin_class autoassign class1 (pins " + string.Join(" ", fromTos.Select(f => f.From.Name)) + "))",
                    "define (pin_class autoassign class2 (pins " + string.Join(" ", fromTos.Select(f => f.To.Name)) + "))"
                });
            }
            else if (command == "PCB:RouteGuide" && args.ContainsKey("ClearRouteGuide"))
            {
                board.Objects.RemoveAll(fromTos.Contains);
            }
            else if (command == "RouteCCT:ExportDesignFile")
            {
                // Writes a plain line format of layers, boundary, from-tos and wires, not the
                // Specctra design format that Altium exports.
                File.WriteAllLines(args["FileName"], ExportDesign(board, args));
            }
            else if (command == "RouteCCT:ImportRouteFile")
            {
                // Reads only the 'wire' lines of that same plain format, not a Specctra session
                // file, and adds each one as a track.
                ImportSession(board, args);
            }
        }

        static string Escape(string name)
        {
            return name.Replace(" ", "~SP~").Replace("(", "~LP~").Replace(")", "~RP~");
        }

        static string Unescape(string name)
        {
            return name.Replace("~SP~", " ").Replace("~LP~", "(").Replace("~RP~", ")");
        }

        static IEnumerable<string> ExportDesign(IPCB_Board board, Dictionary<string, string> args)
        {
            var layerIds = args["Layers"].Split(';').Select(uint.Parse).ToList();
            var layers = board.Stack.LayerIds.Where(layerIds.Contains).Select(id => new V7_Layer(id)).ToList();
            var nets = args["Nets"].Split(';').Select(Unescape).ToList();
            List<string> pairs = null;
            if (args.ContainsKey("RouteGuideFromTosFile"))
                pairs = File.ReadAllLines(args["RouteGuideFromTosFile"]).ToList();

            foreach (V7_Layer layer in layers)
                yield return "layer " + layer.Name;
            if (args.ContainsKey("X1"))
                yield return string.Format("boundary {0} {1} {2} {3}", args["X1"], args["Y1"], args["X2"], args["Y2"]);
            foreach (IPCB_Net net in nets.Select(board.Net))
            {
                foreach (IPCB_Primitive c in net.Members.Where(m => m.ObjectId == TObjectId.eConnectionObject))
                {
                    if (pairs == null || pairs.Contains(string.Join("|", net.Name, c.From.Name, c.To.Name)) || pairs.Contains(string.Join("|", net.Name, c.To.Name, c.From.Name)))
                        yield return string.Join(" ", "fromto", Escape(net.Name), c.From.Name, c.From.X1, c.From.Y1, c.To.Name, c.To.X1, c.To.Y1);
                }
            }
            foreach (IPCB_Primitive t in board.Objects.Where(o => o.ObjectId == TObjectId.eTrackObject))
            {
                V7_Layer layer = layers.FirstOrDefault(l => l.ID == (uint)t.Layer);
                if (layer != null)
                    yield return string.Join(" ", "wire", Escape(t.Net.Name), layer.Name, t.X1, t.Y1, t.X2, t.Y2);
            }
        }

        static void ImportSession(IPCB_Board board, Dictionary<string, string> args)
        {
            var nets = args["Nets"].Split(';');
            foreach (string line in File.ReadAllLines(args["FileName"]))
            {
                string[] w = line.Split(' ');
                if (w[0] != "wire" || !nets.Contains(Unescape(w[1])))
                    continue;
                IPCB_Primitive track = board.AddTrack(board.Net(Unescape(w[1])), (TV6_Layer)V7_Layer.FromName(w[2]), int.Parse(w[3]), int.Parse(w[4]), int.Parse(w[5]), int.Parse(w[6]));
                track.Selected = args["SelectNewPrims"] == "True";
                Host.Show(string.Format("Track: {0} {1} ({2}, {3}) - ({4}, {5}) mil", track.Net.Name, w[2], track.X1 / 10000, track.Y1 / 10000, track.X2 / 10000, track.Y2 / 10000));
            }
        }
    }
}
