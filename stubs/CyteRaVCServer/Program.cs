// Stand-in for CyteRaVCServer.exe, the server side of a remote-desktop virtual channel, which is not
// on this machine. It does no channel work: it stays running until it is ended.
using System.Threading;

namespace CyteRaVCServer
{
    static class Program
    {
        static void Main()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
