// Stand-in for an ECHONET Lite appliance: `EchonetDevice <address>` runs one DeviceNode on that
// address until it is stopped, printing a line for each frame it gets.
using System;
using System.Net;
using System.Threading;

namespace EchonetDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: EchonetDevice <address>");
                return 2;
            }
            using (new DeviceNode(IPAddress.Parse(args[0])))
            {
                Console.WriteLine("EchonetDevice listening on {0}", args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
