// Stand-in for Altium Designer's PCB server: the board, its objects, layers and iterators. The stand-in's
// Altium types are plain classes; a board is read from the text board document (see Board.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCB
{
    public enum TObjectId
    {
        eNetObject, ePadObject, eTrackObject, eConnectionObject, eComponentObject, ePolyObject,
        eRegionObject, eSplitPlaneObject, eDifferentialPairObject, eFromToObject
    }

    public enum TV6_Layer
    {
        eV6_NoLayer = 0, eV6_TopLayer = 1, eV6_BottomLayer = 32,
        eV6_InternalPlane1 = 39, eV6_InternalPlane2, eV6_InternalPlane3, eV6_InternalPlane4, eV6_InternalPlane5,
        eV6_InternalPlane6, eV6_InternalPlane7, eV6_InternalPlane8, eV6_InternalPlane9, eV6_InternalPlane10,
        eV6_InternalPlane11, eV6_InternalPlane12, eV6_InternalPlane13, eV6_InternalPlane14, eV6_InternalPlane15,
        eV6_InternalPlane16
    }

    public enum TLayerPartition
    {
        ePartitionNoLayer, ePartitionTopLayer, ePartitionMidLayer, ePartitionBottomLayer, ePartitionInternalPlane,
        ePartitionMechanicalLayer, ePartitionTopOverlay, ePartitionBottomOverlay, ePartitionTopPaste,
        ePartitionBottomPaste, ePartitionTopSolder, ePartitionBottomSolder, ePartitionDrillGuide, ePartitionKeepOut,
        ePartitionDrillDrawing, ePartitionMultiLayer, ePartitionConnectLayer, ePartitionPadHoleLayer,
        ePartitionViaHoleLayer, ePartitionTopPadMaster, ePartitionBottomPadMaster, ePartitionTopCoverlayOutline,
        ePartitionBottomCoverlayOutline
    }

    public enum TPolygonRepourMode
    {
        eNeverRepour, eAlwaysRepour
    }

    public class TObjectSet : HashSet<TObjectId>
    {
    }

    public class TV6_LayerSet : HashSet<TV6_Layer>
    {
    }

    public static class PCBConstant
    {
        public static readonly TV6_LayerSet V6SignalLayersSet = new TV6_LayerSet();

        static PCBConstant()
        {
            for (int id = (int)TV6_Layer.eV6_TopLayer; id <= (int)TV6_Layer.eV6_BottomLayer; id++)
            {
                V6SignalLayersSet.Add((TV6_Layer)id);
            }
        }
    }

    public class CoordRect
    {
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
        public int Lx { get { return Left; } }
        public int Hx { get { return Right; } }
        public int Ly { get { return Bottom; } }
        public int Hy { get { return Top; } }
        public int X1 { get { return Left; } }
        public int Y1 { get { return Bottom; } }
        public int X2 { get { return Right; } }
        public int Y2 { get { return Top; } }
    }

    public class V7_Layer
    {
        public uint ID { get; private set; }

        public V7_Layer(uint id)
        {
            ID = id;
        }

        public bool IsSignalLayer()
        {
            return ID >= (uint)TV6_Layer.eV6_TopLayer && ID <= (uint)TV6_Layer.eV6_BottomLayer;
        }

        public string LayerToString(V7_Layer layer, Func<TLayerPartition, string> partitionToString, Func<uint, string> constantToString)
        {
            if (layer.ID == (uint)TV6_Layer.eV6_TopLayer)
                return partitionToString(TLayerPartition.ePartitionTopLayer);
            if (layer.ID == (uint)TV6_Layer.eV6_BottomLayer)
                return partitionToString(TLayerPartition.ePartitionBottomLayer);
            if (layer.IsSignalLayer())
                return partitionToString(TLayerPartition.ePartitionMidLayer) + (layer.ID - (uint)TV6_Layer.eV6_TopLayer);
            if (layer.ID >= (uint)TV6_Layer.eV6_InternalPlane1 && layer.ID <= (uint)TV6_Layer.eV6_InternalPlane16)
                return partitionToString(TLayerPartition.ePartitionInternalPlane) + (layer.ID - (uint)TV6_Layer.eV6_InternalPlane1 + 1);
            return constantToString(layer.ID);
        }

        public string LayerConstantToString(uint id)
        {
            return ((TV6_Layer)id).ToString();
        }

        // the stand-in's layer names, as the board document writes them
        internal string Name
        {
            get { return LayerToString(this, p => p.ToString().Substring("ePartition".Length), LayerConstantToString); }
        }

        public static uint FromName(string name)
        {
            for (uint id = 1; id <= (uint)TV6_Layer.eV6_InternalPlane16; id++)
            {
                if (new V7_Layer(id).Name == name)
                    return id;
            }
            throw new ArgumentException("Unknown layer " + name);
        }
    }

    public class IPCB_Primitive
    {
        internal TObjectId ObjectId;
        internal string Name;
        internal IPCB_Net Net;
        internal TV6_Layer Layer;
        internal int X1, Y1, X2, Y2;
        internal IPCB_Primitive From, To;
        internal bool Selected;

        public TObjectId GetState_ObjectID()
        {
            return ObjectId;
        }

        public IPCB_Net GetState_Net()
        {
            return Net;
        }

        public bool GetState_InNet()
        {
            return Net != null;
        }

        public bool GetState_IsElectricalPrim()
        {
            return ObjectId == TObjectId.ePadObject || ObjectId == TObjectId.eTrackObject || ObjectId == TObjectId.eRegionObject;
        }
    }

    public class IPCB_Group : IPCB_Primitive
    {
        internal readonly List<IPCB_Primitive> Members = new List<IPCB_Primitive>();

        public IPCB_GroupIterator GroupIterator_Create()
        {
            return new IPCB_GroupIterator(Members);
        }

        public void GroupIterator_Destroy(ref IPCB_GroupIterator iterator)
        {
            iterator = null;
        }
    }

    public class IPCB_Net : IPCB_Group
    {
        public string GetState_Name()
        {
            return Name;
        }

        public int GetState_PinCount()
        {
            return Members.Count(m => m.ObjectId == TObjectId.ePadObject);
        }

        public CoordRect GetState_BoundingRectangle()
        {
            // Pads count as bare points here, with no pad size, and only pads and tracks are
            // measured.
            var points = Members.Where(m => m.ObjectId == TObjectId.ePadObject || m.ObjectId == TObjectId.eTrackObject).ToList();
            if (points.Count == 0)
                return new CoordRect();
            return new CoordRect
            {
                Left = points.Min(m => Math.Min(m.X1, m.X2)),
                Bottom = points.Min(m => Math.Min(m.Y1, m.Y2)),
                Right = points.Max(m => Math.Max(m.X1, m.X2)),
                Top = points.Max(m => Math.Max(m.Y1, m.Y2))
            };
        }
    }

    public class IPCB_DifferentialPair : IPCB_Primitive
    {
        internal IPCB_Net PositiveNet, NegativeNet;

        public IPCB_Net GetState_PositiveNet()
        {
            return PositiveNet;
        }

        public IPCB_Net GetState_NegativeNet()
        {
            return NegativeNet;
        }
    }

    public class IPCB_SplitPlane : IPCB_Primitive
    {
    }

    public class IPCB_BoardIterator
    {
        readonly List<IPCB_Primitive> objects;
        TObjectSet objectSet;
        TV6_LayerSet layerSet;
        int index;

        internal IPCB_BoardIterator(List<IPCB_Primitive> objects)
        {
            this.objects = objects;
        }

        public void AddFilter_ObjectSet(TObjectSet set)
        {
            objectSet = set;
        }

        public void AddFilter_LayerSet(TV6_LayerSet set)
        {
            layerSet = set;
        }

        public void AddFilter_AllLayers()
        {
            layerSet = null;
        }

        public IPCB_Primitive FirstPCBObject()
        {
            index = 0;
            return NextPCBObject();
        }

        public IPCB_Primitive NextPCBObject()
        {
            while (index < objects.Count)
            {
                IPCB_Primitive prim = objects[index++];
                if ((objectSet == null || objectSet.Contains(prim.ObjectId)) &&
                    (layerSet == null || prim.Layer == TV6_Layer.eV6_NoLayer || layerSet.Contains(prim.Layer)))
                    return prim;
            }
            return null;
        }
    }

    public class IPCB_GroupIterator : IPCB_BoardIterator
    {
        internal IPCB_GroupIterator(List<IPCB_Primitive> objects) : base(objects)
        {
        }
    }

    public class IPCB_MasterLayerStack
    {
        internal readonly List<uint> LayerIds = new List<uint>();
    }

    public class IPCB_LayerObjectIterator
    {
        internal IPCB_MasterLayerStack Stack;
        internal int Index;

        public void SetBeforeFirst()
        {
            Index = -1;
        }

        public bool Next()
        {
            return ++Index < Stack.LayerIds.Count;
        }
    }

    public class IPCB_LayerObject
    {
        internal uint V7_LayerID;
    }

    public static class IPCB_LayerStackBaseHelper
    {
        public static IPCB_LayerObjectIterator Iterator(IPCB_MasterLayerStack stack)
        {
            return new IPCB_LayerObjectIterator { Stack = stack };
        }
    }

    public static class IPCB_LayerObjectIteratorHelper
    {
        public static IPCB_LayerObject LayerObject(IPCB_LayerObjectIterator iterator)
        {
            return new IPCB_LayerObject { V7_LayerID = iterator.Stack.LayerIds[iterator.Index] };
        }
    }

    public static class IPCB_LayerObjectHelper
    {
        public static uint V7_LayerID(IPCB_LayerObject layerObject)
        {
            return layerObject.V7_LayerID;
        }
    }

    public static class IPCB_BoardHelper
    {
        public static uint GetState_CurrentLayerV7(IPCB_Board board)
        {
            return board.CurrentLayer;
        }

        public static IPCB_MasterLayerStack GetState_MasterStack(IPCB_Board board)
        {
            return board.Stack;
        }
    }

    public class IPCB_SystemOptions
    {
        internal TPolygonRepourMode PolygonRepour;
    }

    public static class IPCB_SystemOptionsHelper
    {
        public static TPolygonRepourMode GetState_PolygonRepour(IPCB_SystemOptions options)
        {
            return options.PolygonRepour;
        }
    }

    public class IPCB_ServerInterface
    {
        internal readonly Dictionary<string, IPCB_Board> Boards = new Dictionary<string, IPCB_Board>();
        internal readonly IPCB_SystemOptions Options = new IPCB_SystemOptions();

        /// <summary>
        /// Empty in this stub, while in Altium PreProcess and PostProcess wrap a batch of board
        /// changes so the server can record them for undo.
        /// </summary>
        public void PreProcess()
        {
        }

        public void PostProcess()
        {
        }
    }

    public static class IPCB_ServerInterfaceHelper
    {
        public static IPCB_Board GetPCBBoardByPath(IPCB_ServerInterface server, string path)
        {
            IPCB_Board board;
            // Any path is read from disk on first use and then cached, whereas Altium returns a
            // board only for a PCB document that is already open.
            if (!server.Boards.TryGetValue(path, out board))
            {
                board = IPCB_Board.Load(path, server.Options);
                server.Boards[path] = board;
            }
            return board;
        }

        public static IPCB_SystemOptions GetState_SystemOptions(IPCB_ServerInterface server)
        {
            return server.Options;
        }
    }

    public static class GlobalVars
    {
        public static readonly IPCB_ServerInterface PCBServer = new IPCB_ServerInterface();
    }
}
