/*
 * Entry point that hands the command-line arguments unchanged to TYTDLiteServer.MainFunc.
 */
using System.Net.Sockets;

using TYTDLite;
using TYTDLite.ServerNetFwMono;

namespace TYTDLite.ServerNetFwMono
{
    class Program
    {
        static void Main(string[] args)
        {
            TYTDLiteServer.MainFunc(args);
        }
    }
}
