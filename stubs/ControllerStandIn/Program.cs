// Runs one controller stand-in by hand: ControllerStandIn.exe <address> <folder> [pfc|750]
using System;
using System.Net;

namespace ControllerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: ControllerStandIn.exe <address, e.g. 127.0.0.5> <folder> [pfc|750]");
                return 2;
            }
            using (var controller = new StandInController(IPAddress.Parse(args[0]), args[1]))
            {
                controller.IsPfc = args.Length < 3 || args[2] != "750";
                controller.Start();
                Console.WriteLine($"Controller stand-in on {args[0]} serving {controller.RootFolder}; Enter stops it.");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
