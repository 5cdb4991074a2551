/*
 * Entry point that builds an ActiveRouterCore from the document, primitives and layers, then runs
 * it right away.
 */
using System.Windows.Forms;
using System.Collections.Generic;

using DXP;
using PCB;

namespace ActiveRoute
{
    public class ActiveRouter
    {
        public static void Run(IServerDocument argPcbDoc, List<IPCB_Primitive> argPrimitives, List<uint> argLayers)
        {
            var core = new ActiveRouterCore(argPcbDoc, argPrimitives, argLayers);
            core.Run();
        }
    }
}
