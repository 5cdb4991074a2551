// Stand-in for the router program: started in the session folder, it runs the command file ActiveRoute.scmd
// there and writes its messages, each ended by a NUL character, to standard output.
using System;

namespace Router
{
    static class Program
    {
        static int Main()
        {
            return new Session(message =>
            {
                Console.Out.Write(message + "\0");
                Console.Out.Flush();
            }).Run("ActiveRoute.scmd");
        }
    }
}
