// Stand-in for the SG-1000 unit: starts the device stand-in from the command line and runs until
// killed.
using System;
using System.IO;
using System.Threading;

namespace Sg1000DeviceStandIn
{
    /// <summary>
    /// Usage: Sg1000DeviceStandIn [port] [unit file]; the port defaults to 10001 and the unit file
    /// to the unit.json shipped next to the program.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 10001;
            var unitFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "unit.json");

            var standIn = new DeviceStandIn(DeviceStandIn.LoadUnitFile(unitFile));
            standIn.Start(port);
            Console.WriteLine($"SG-1000 stand-in on 127.0.0.1 port {standIn.Port} (TCP and UDP), unit file {unitFile}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
