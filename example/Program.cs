// Does Altium Designer's part: opens a board document and routes its selected objects on the named layers.
using System.Linq;
using ActiveRoute;
using PCB;

namespace Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            DXP.IServerDocument document = DXP.GlobalVars.Client.OpenDocument("PCB", args[0]);
            IPCB_Board board = IPCB_ServerInterfaceHelper.GetPCBBoardByPath(PCB.GlobalVars.PCBServer, document.GetFileName());
            ActiveRouter.Run(document, board.SelectedObjects(), args.Skip(1).Select(V7_Layer.FromName).ToList());
        }
    }
}
