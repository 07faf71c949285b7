using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Galtetia.Communications;
using Galtetia.Communications.Sg1000;

namespace Sg1000Example
{
    /// <summary>
    /// Connects to the unit named in App.config (the device stand-in by default), as the desktop
    /// program's Connect command does, and prints what the program shows of it: connection,
    /// firmware, unit, configuration, program card, status, voltages and statistics, the summary
    /// log and the first event log of it. Then closes the connection.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            var device = new Sg1000Device(Sg1000Settings.FromApplicationConfiguration());
            var connection = device.Connection;
            Console.WriteLine($"Connecting to {connection.IpAddress} port {connection.IpPort} over {connection.Transport}...");
            connection.ConnectToIp();
            if (!connection.IsConnected)
            {
                Console.WriteLine(connection.ConnectionDescription);
                return 1;
            }

            // The reads on connect run in the background and polling starts after them; the AC
            // voltages are the third step of a poll cycle.
            if (!WaitFor(() => device.AcVoltages?.CurrentAc > 0, 30))
            {
                Console.WriteLine($"The unit was not read: firmware {device.FirmwareInfo?.FirmwareVersion}. {device.FirmwareInfo?.VersionMessage}");
                device.CloseConnectionIfOpen();
                return 1;
            }

            // Polling pauses while the unit is printed, as the commands pause it around their reads.
            device.PollingOn = false;
            Console.WriteLine();
            Console.WriteLine($"Connection: {connection.ConnectionDescription} ({connection.State})");
            Console.WriteLine($"Firmware: {device.FirmwareInfo.FirmwareVersion} ({device.FirmwareInfo.VersionDescription})");
            Console.WriteLine($"Unit: {device.MmuInfo.UnitLocation1} / {device.MmuInfo.UnitLocation2}, {device.MmuInfo.MmuType}, {device.MmuInfo.NumberOfChannels} channels");
            Console.WriteLine($"Serial number: {device.SerialNumber.SerialNumber}");

            var configuration = device.Configuration;
            Console.WriteLine();
            Console.WriteLine($"Configuration: left turn arrow {configuration.LeftTurnArrowDisplay}, min flash {configuration.MinFlashTime} s, " +
                              $"FYA turns enabled: {string.Join(", ", configuration.FyaTurns.Where(t => t.Enabled).Select(t => t.Number))}");
            Console.WriteLine("Ch  G2G MinY RedD YFlR GasW SeqD RFC YFC GFC TAF RGYR Multi FChk YTrap Ped");
            foreach (var channel in configuration.Channels)
            {
                Console.WriteLine($"{channel.ChannelNumber,2}  {channel.GreenToGreenInhibitSymbol,3} {channel.MinYellowDisableSymbol,4} {channel.RedDisableSymbol,4} " +
                                  $"{channel.YellowFlashRateDisableSymbol,4} {channel.GreenAsWalkSymbol,4} {channel.SequenceDisableSymbol,4} " +
                                  $"{channel.RedFieldCheckEnableSymbol,3} {channel.YellowFieldCheckEnableSymbol,3} {channel.GreenFieldCheckEnableSymbol,3} " +
                                  $"{channel.TurnArrowFlashSymbol,3} {channel.RedFailedGyrSymbol,4} {channel.MultiIndicatorConfiguration,5} " +
                                  $"{channel.FieldCheckEnableConfiguration,4} {channel.YellowTrapEnableSymbol,5} {channel.PedRedGreenMonitorSymbol,3}");
            }

            Console.WriteLine();
            Console.WriteLine(device.ProgramCard);

            var status = device.Status;
            Console.WriteLine();
            Console.WriteLine($"Fault: {status.FaultStatusText} (event log {status.FaultEventIndex})");
            foreach (var head in status.SignalHeads)
            {
                var lamps = (head.Red ? "R" : "") + (head.Yellow ? "Y" : "") + (head.Green ? "G" : "") + (head.Walk ? "W" : "");
                Console.WriteLine($"Channel {head.Channel,2}: {(lamps.Length > 0 ? lamps : "-"),-4}{(head.Faulted ? " faulted" : "")}");
            }

            var ac = device.AcVoltages;
            var dc = device.DcVoltages;
            Console.WriteLine($"AC: {ac.CurrentAc} V (fault {ac.FaultAc}, average {ac.AverageAc}, min {ac.MinAc}, max {ac.MaxAc}, red enable {ac.RedEnableAc})");
            Console.WriteLine($"DC: CVM 1 {dc.Cvm1:0.00} V, CVM 2 {dc.Cvm2:0.00} V");
            var statistics = device.CommunicationStatistics;
            Console.WriteLine($"Communication: {statistics.Responses} responses, {statistics.Timeouts} timeouts ({statistics.PercentFailed:0.0} % failed), " +
                              $"latency {statistics.LatencyMin}-{statistics.LatencyMax} ms, average {statistics.LatencyAverage:0.0} ms");

            // As the Get Summary Log command.
            device.ReadSummaryLog();
            Console.WriteLine();
            Console.WriteLine($"Summary log ({device.SummaryLog.SummaryLog.Count} entries):");
            foreach (var entry in device.SummaryLog.SummaryLog)
            {
                Console.WriteLine("  " + entry);
            }

            // As the Get Selected Event Log command, for the first entry that has an event log.
            var logged = device.SummaryLog.SummaryLog.FirstOrDefault(entry => entry.HasEventLog);
            if (logged != null)
            {
                device.PollingOn = false;
                var eventLog = device.GetEventLog(logged.EventLogIndex, logged.FlashBankNumber);
                eventLog.AppTitle = "SG-1000 Example";
                eventLog.Brand = "Galtetia";
                Console.WriteLine();
                Console.WriteLine(eventLog);
            }

            device.CloseConnectionIfOpen();
            Console.WriteLine($"Closed: {connection.State}");
            return 0;
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
