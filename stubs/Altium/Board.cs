// Stand-in for an Altium board: read from the stand-in's text board document, one object a line, in mils.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PCB
{
    public class IPCB_Board
    {
        internal readonly List<IPCB_Primitive> Objects = new List<IPCB_Primitive>();
        internal readonly IPCB_MasterLayerStack Stack = new IPCB_MasterLayerStack();
        internal uint CurrentLayer;

        /// <summary>
        /// Boards are read from a plain text file with one object per line and optional '#'
        /// comments, unlike Altium, which loads a board from its own PCB document.
        /// </summary>
        internal static IPCB_Board Load(string path, IPCB_SystemOptions options)
        {
            var board = new IPCB_Board();
            options.PolygonRepour = TPolygonRepourMode.eNeverRepour;
            foreach (string text in File.ReadAllLines(path))
            {
                string line = text.Split('#')[0].Trim();
                bool selected = line.StartsWith("selected ");
                string[] w = (selected ? line.Substring(9) : line).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0)
                    continue;
                IPCB_Primitive prim = null;
                switch (w[0])
                {
                    case "layer":
                        board.Stack.LayerIds.Add(V7_Layer.FromName(w[1]));
                        break;
                    case "current":
                        board.CurrentLayer = V7_Layer.FromName(w[1]);
                        break;
                    case "repour":
                        options.PolygonRepour = w[1] == "always" ? TPolygonRepourMode.eAlwaysRepour : TPolygonRepourMode.eNeverRepour;
                        break;
                    case "net":
                        prim = board.Net(w[1]);
                        break;
                    case "pad":
                        prim = board.Add(new IPCB_Primitive { ObjectId = TObjectId.ePadObject, Name = w[1], Net = w[2] == "-" ? null : board.Net(w[2]), X1 = Mils(w[3]), Y1 = Mils(w[4]), X2 = Mils(w[3]), Y2 = Mils(w[4]), Layer = Layer(w.Length > 5 ? w[5] : "TopLayer") });
                        break;
                    case "connection":
                    case "fromto":
                        prim = board.Add(new IPCB_Primitive { ObjectId = w[0] == "fromto" ? TObjectId.eFromToObject : TObjectId.eConnectionObject, Net = board.Net(w[1]), From = board.Pad(w[2]), To = board.Pad(w[3]) });
                        break;
                    case "track":
                        prim = board.AddTrack(board.Net(w[1]), Layer(w[2]), Mils(w[3]), Mils(w[4]), Mils(w[5]), Mils(w[6]));
                        break;
                    case "component":
                        var component = new IPCB_Group { ObjectId = TObjectId.eComponentObject, Name = w[1] };
                        component.Members.AddRange(w.Skip(2).Select(board.Pad));
                        prim = board.Add(component);
                        break;
                    case "polygon":
                        var polygon = new IPCB_Group { ObjectId = TObjectId.ePolyObject, Net = board.Net(w[1]), Layer = Layer(w[2]) };
                        polygon.Members.Add(board.Add(new IPCB_Primitive { ObjectId = TObjectId.eRegionObject, Net = polygon.Net, Layer = polygon.Layer }));
                        prim = board.Add(polygon);
                        break;
                    case "splitplane":
                        prim = board.Add(new IPCB_SplitPlane { ObjectId = TObjectId.eSplitPlaneObject, Net = board.Net(w[1]), Layer = Layer(w[2]) });
                        break;
                    case "diffpair":
                        prim = board.Add(new IPCB_DifferentialPair { ObjectId = TObjectId.eDifferentialPairObject, Name = w[1], PositiveNet = board.Net(w[2]), NegativeNet = board.Net(w[3]) });
                        break;
                    default:
                        throw new InvalidDataException("Unknown board line: " + text);
                }
                if (prim != null)
                    prim.Selected = selected;
            }
            if (board.CurrentLayer == 0 && board.Stack.LayerIds.Count > 0)
                board.CurrentLayer = board.Stack.LayerIds[0];
            return board;
        }

        static int Mils(string value)
        {
            return (int)(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture) * 10000);
        }

        static TV6_Layer Layer(string name)
        {
            return (TV6_Layer)V7_Layer.FromName(name);
        }

        IPCB_Primitive Add(IPCB_Primitive prim)
        {
            Objects.Add(prim);
            if (prim.Net != null && prim.ObjectId != TObjectId.eFromToObject && prim.ObjectId != TObjectId.eRegionObject && prim.ObjectId != TObjectId.ePolyObject && prim.ObjectId != TObjectId.eSplitPlaneObject)
                prim.Net.Members.Add(prim);
            return prim;
        }

        internal IPCB_Primitive AddTrack(IPCB_Net net, TV6_Layer layer, int x1, int y1, int x2, int y2)
        {
            return Add(new IPCB_Primitive { ObjectId = TObjectId.eTrackObject, Net = net, Layer = layer, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 });
        }

        internal IPCB_Net Net(string name)
        {
            IPCB_Net net = Objects.OfType<IPCB_Net>().FirstOrDefault(n => n.Name == name);
            return net ?? (IPCB_Net)Add(new IPCB_Net { ObjectId = TObjectId.eNetObject, Name = name });
        }

        internal IPCB_Primitive Pad(string designator)
        {
            return Objects.First(p => p.ObjectId == TObjectId.ePadObject && p.Name == designator);
        }

        public List<IPCB_Primitive> SelectedObjects()
        {
            return Objects.Where(p => p.Selected).ToList();
        }

        public IPCB_BoardIterator BoardIterator_Create()
        {
            return new IPCB_BoardIterator(Objects);
        }

        public void BoardIterator_Destroy(ref IPCB_BoardIterator iterator)
        {
            iterator = null;
        }

        public void BeginModify()
        {
        }

        public void EndModify()
        {
        }

        public void SelectedObjects_BeginUpdate()
        {
        }

        public void SelectedObjects_Clear()
        {
            Objects.ForEach(p => p.Selected = false);
        }

        public void SelectedObjects_EndUpdate()
        {
        }

        // removes each connection of the net whose two pads a track of the net joins end to end
        public void AnalyzeNet(IPCB_Net net)
        {
            // Unlike Altium, which rebuilds a net's connection lines from all the copper joining
            // its pads, here a connection goes only when one track has its ends exactly on both
            // pads, and no connection is ever added.
            Func<IPCB_Primitive, int, int, bool> at = (pad, x, y) => pad.X1 == x && pad.Y1 == y;
            var tracks = net.Members.Where(t => t.ObjectId == TObjectId.eTrackObject).ToList();
            var routed = net.Members.Where(c => c.ObjectId == TObjectId.eConnectionObject && tracks.Any(t =>
                (at(c.From, t.X1, t.Y1) && at(c.To, t.X2, t.Y2)) || (at(c.To, t.X1, t.Y1) && at(c.From, t.X2, t.Y2)))).ToList();
            foreach (IPCB_Primitive connection in routed)
            {
                net.Members.Remove(connection);
                Objects.Remove(connection);
            }
        }
    }
}
