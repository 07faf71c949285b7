using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Galtetia.Communications.Ethernet;
using Galtetia.Communications.Model;
using Galtetia.Communications.Sg1000;
using SG1000ReporterDesktopApplication.Enums;
using Sg1000DeviceStandIn;
using Xunit;

namespace Galtetia.Communications.Tests
{
    /// <summary>
    /// One test per job of the library, through Sg1000Device, ConnectionManager and
    /// Sg1000Serializer as the program joins them, against the device stand-in (started here on
    /// 127.0.0.1 with a free port and the shipped unit.json); then the error paths the jobs rest on.
    /// </summary>
    public class DeviceJobTests : IDisposable
    {
        /// <summary>
        /// Filled as resources are created; running it backwards closes a device before the unit it
        /// talks to stops.
        /// </summary>
        private readonly List<Action> _cleanup = new List<Action>();

        public void Dispose()
        {
            // Enumerable.Reverse is called explicitly because List<T>.Reverse() would reverse the
            // list in place and return nothing.
            foreach (var action in Enumerable.Reverse(_cleanup))
            {
                action();
            }
        }

        [Fact]
        public void ConnectOverTcpReadsTheUnitAndStartsPolling()
        {
            var device = ConnectAndPoll(StartUnit());

            // All expected values here come from the unedited unit.json, so changing that file
            // means changing these assertions.
            Assert.Equal(SgConnectionState.EthernetTcp, device.Connection.State);
            Assert.Equal(12, device.FirmwareInfo.Version);
            Assert.True(device.FirmwareInfo.IsCompatible);
            Assert.Equal("Main St & 1st Ave", device.MmuInfo.UnitLocation1);
            Assert.Equal("Cabinet 12 North", device.MmuInfo.UnitLocation2);
            Assert.Equal(ControllerType.TS2Type16, device.MmuInfo.MmuType);
            Assert.Equal(16, device.MmuInfo.NumberOfChannels);
            Assert.Equal("GT24051401", device.SerialNumber.SerialNumber);
            Assert.Equal(15, device.LogStatus.NumberOfSummaryLogs);

            var configuration = device.Configuration;
            Assert.Equal(LeftTurnArrowConfig.NEMA_E, configuration.LeftTurnArrow);
            // Assert.Equal on sequences compares in order, so these checks also require the turns
            // and channels to come back in ascending order.
            Assert.Equal(new[] { 1, 3 }, configuration.FyaTurns.Where(t => t.Enabled).Select(t => t.Number));
            Assert.Equal(new[] { 2, 6 }, configuration.Channels.Where(c => c.GreenToGreenInhibit).Select(c => c.ChannelNumber));
            Assert.Equal(new[] { 9, 10, 11, 12 }, configuration.Channels.Where(c => c.GreenAsWalk).Select(c => c.ChannelNumber));
            Assert.Equal(new[] { 13, 14, 15, 16 }, configuration.Channels.Where(c => c.RedDisable).Select(c => c.ChannelNumber));
            Assert.Equal(YellowTrapEnableState.Enabled, configuration.Channels[0].YellowTrapEnable);
            Assert.Equal(YellowTrapEnableState.Disabled, configuration.Channels[4].YellowTrapEnable);

            Assert.Equal(ProgramCardType.TS2, device.ProgramCard.CardType);
            Assert.Equal(16, device.ProgramCard.Channels.Count);
            Assert.True(device.PollingOn);
        }

        [Fact]
        public void ConnectOverUdpReadsTheUnitAndPolls()
        {
            var device = ConnectAndPoll(StartUnit(), TransportType.Udp);

            Assert.IsType<EthernetChannelUdp>(device.Connection.Channel);
            Assert.Equal("GT24051401", device.SerialNumber.SerialNumber);
            Assert.Equal(16, device.ProgramCard.Channels.Count);
            Assert.Equal(MmuFaultCode.Conflict, device.Status.FaultCode);
        }

        [Fact]
        public void StatusPollingReadsFaultLampsVoltagesAndStatistics()
        {
            var device = ConnectAndPoll(StartUnit());
            var status = device.Status;

            Assert.Equal(MmuFaultCode.Conflict, status.FaultCode);
            Assert.True(status.InFault);
            // Built with the current year, so the expected value follows the date on which the
            // test runs.
            Assert.Equal(new DateTime(DateTime.Today.Year, 6, 14, 10, 30, 0), status.FaultTimestamp);
            // The interpolation formats the timestamp with the current culture, so this check
            // holds only if FaultStatusText formats it the same way.
            Assert.Equal($"Conflict Fault @ {status.FaultTimestamp}", status.FaultStatusText);
            Assert.Equal(2, status.FaultEventIndex);
            Assert.Equal(new[] { 2, 4 }, status.SignalHeads.Where(h => h.Faulted).Select(h => h.Channel));
            Assert.Equal(new[] { 1, 3, 4, 5, 7, 8, 9, 10, 11, 12 }, status.SignalHeads.Where(h => h.Red).Select(h => h.Channel));
            Assert.Equal(new[] { 2, 6 }, status.SignalHeads.Where(h => h.Yellow).Select(h => h.Channel));
            Assert.DoesNotContain(status.SignalHeads, h => h.Green || h.Walk);
            Assert.Equal(120.5, device.AcVoltages.CurrentAc);
            Assert.Equal(118.0, device.AcVoltages.RedEnableAc);
            // The third argument is the number of decimal places to which both doubles are rounded
            // before they are compared.
            Assert.Equal(24.37, device.DcVoltages.Cvm1, 2);
            Assert.Equal(24.12, device.DcVoltages.Cvm2, 2);
            // Channel voltages are not polled until IncludeRygVoltages is set, so they are still
            // null at this point.
            Assert.Null(status.SignalHeads[0].RedVolts);

            device.IncludeRygVoltages = true;
            // SignalHeads[15] is channel 16, the last of the 16 channels the unit reports.
            Assert.True(WaitFor(() => status.SignalHeads[15].WalkVolts != null), "no RYG voltages polled");
            Assert.Equal(118, status.SignalHeads[0].RedVolts);
            Assert.Equal(117, status.SignalHeads[1].YellowVolts);

            Assert.True(device.CommunicationStatistics.Responses >= 4);
            Assert.Equal(0, device.CommunicationStatistics.Timeouts);
        }

        [Fact]
        public void RefreshConfigurationReadsTheUnitAgain()
        {
            var unit = StartUnit();
            var device = ConnectAndPoll(unit);
            Assert.Equal(6, device.Configuration.MinFlashTime);
            unit.Objects["17.7"] = Changed(unit.Objects["17.7"], 0, 0x27);

            // As the Refresh Configuration command.
            device.Status = null;
            Assert.True(device.ReadConfiguration());

            Assert.Equal(3, device.Configuration.MinFlashTime);
            Assert.True(WaitFor(() => device.Status?.FaultCode == MmuFaultCode.Conflict), "polling did not resume");
        }

        [Fact]
        public void RefreshProgramCardReadsBothPagesAgain()
        {
            var unit = StartUnit();
            var device = ConnectAndPoll(unit);
            // Asserted false first, so the true result after the refresh can only come from the
            // edited page.
            Assert.False(Compatible(device.ProgramCard, 13, 14));
            // Page 2 now marks channel 13 compatible with channel 14 (bit 16 - 14).
            unit.Objects["17.6.0.13.4"] = Changed(unit.Objects["17.6.0.13.4"], 2, 0x04);

            device.ReadProgramCard();

            Assert.True(Compatible(device.ProgramCard, 13, 14));
            Assert.True(Compatible(device.ProgramCard, 1, 5));
            Assert.Equal(6, device.ProgramCard.MinFlashTime);
        }

        [Fact]
        public void SummaryLogReadsBothBatches()
        {
            var device = ConnectAndPoll(StartUnit());

            // No WaitFor follows this call, so ReadSummaryLog must have finished the read by the
            // time it returns.
            device.ReadSummaryLog();

            var entries = device.SummaryLog.SummaryLog;
            Assert.Equal(15, entries.Count);
            Assert.Equal(MmuEventType.LogsCleared, entries[0].EventType);
            Assert.Equal(MmuEventType.Conflict, entries[14].EventType);
            Assert.Equal(new DateTime(2024, 6, 14, 10, 30, 12), entries[14].Timestamp);
            // Only the entries linked to event logs 1 and 2 carry an event log.
            Assert.Equal(new[] { 1, 2 }, entries.Where(e => e.HasEventLog).Select(e => e.EventLogIndex));
            Assert.True(device.PollingOn);
        }

        [Fact]
        public void SummaryLogStopsAtTheFirmwareLimitOf200()
        {
            // 211 logs counted, and an answer for every batch up to 210.
            var device = ConnectAndPoll(StartUnit(objects =>
            {
                objects["17.9"] = new byte[] { 0x00, 0xD3, 0x00, 0x02, 0x01 };
                // Starts 23, 34, … up to 210 make 18 keys, each holding the same array as the
                // batch at 12. With the batches at 1 and 12, the unit therefore answers every
                // batch up to 210.
                for (var start = 23; start <= 210; start += 11)
                {
                    objects[$"17.10.0.{start}.11"] = objects["17.10.0.12.11"];
                }
            }));

            device.ReadSummaryLog();

            // Batches from 1 to 199: 11 entries, then 4 in each of the 18 others.
            Assert.Equal(83, device.SummaryLog.SummaryLog.Count);
        }

        [Fact]
        public void EventLogReadsBothPagesAndTheReplayLogAndExportsText()
        {
            var device = ConnectAndPoll(StartUnit());

            // As the event log commands: polling pauses around the read.
            device.PollingOn = false;
            var log = device.GetEventLog(1);
            // Uses the event log index that the last poll reported for the current fault.
            var currentFault = device.GetEventLog(device.Status.FaultEventIndex);
            device.PollingOn = true;

            Assert.Equal(MmuEventType.RedFail, log.EventType);
            Assert.Equal(new DateTime(2024, 6, 3, 17, 42, 18), log.EventTimestamp);
            Assert.Equal("Cabinet 12 North", log.UnitLocation2);
            Assert.Equal(new[] { 4 }, log.SignalHeads.Where(h => h.Faulted).Select(h => h.Channel));
            Assert.Equal(new[] { 2, 6, 9, 11 }, log.SignalHeads.Where(h => h.Green).Select(h => h.Channel));
            Assert.Equal(119.6, log.AcVolts);
            // Seven states, read in batches of five and two.
            Assert.Equal(7, log.ReplayLog.Intervals.Count);
            // Index 4 is the last state of the first batch of five; index 6 is the last state of
            // the batch of two.
            Assert.Equal(new DateTime(2024, 6, 3, 17, 42, 17, 200), log.ReplayLog.Intervals[4].Timestamp);
            Assert.Equal(MmuFaultCode.RedFail, log.ReplayLog.Intervals[6].SignalHeads[3].FaultType);
            var text = log.ToString();
            Assert.Contains("Event Log 1 (flash bank 0): Red Fail", text);
            Assert.Contains("Replay Log: 7 interval states for 16 MMU Channels", text);
            // One column per channel; the F in the fourth column matches channel 4, the only
            // channel faulted in this log.
            Assert.Contains("17:42:18.000: R  R  R  F  R", text);

            Assert.Equal(MmuEventType.Conflict, currentFault.EventType);
            Assert.Equal(5, currentFault.ReplayLog.Intervals.Count);
        }

        [Fact]
        public void ReplayStatesOfTheSameTimeKeepTheirOrder()
        {
            // States 2 and 3 of event log 1 at the time of state 1, 17:42:12.0.
            const string replay = "17.13.0.0.1.1.5";
            // The edited body gives states 2 and 3 the same time as state 1. The expected list
            // shows them coming out 10 ms apart in read order, while the fourth state keeps its
            // own time.
            var device = ConnectAndPoll(StartUnit(objects => objects[replay] = Changed(Changed(objects[replay], 25, 0x0C), 45, 0x0C)));

            device.PollingOn = false;
            var intervals = device.GetEventLog(1).ReplayLog.Intervals;

            var first = new DateTime(2024, 6, 3, 17, 42, 12);
            Assert.Equal(new[] { first, first.AddMilliseconds(10), first.AddMilliseconds(20), first.AddSeconds(4) },
                intervals.Take(4).Select(i => i.Timestamp));
        }

        [Fact]
        public void DisconnectClosesTheLinkAndStopsPolling()
        {
            var device = ConnectAndPoll(StartUnit());
            var channel = device.Connection.Channel;

            // As the Disconnect command.
            device.Connection.Disconnect();

            Assert.Equal(SgConnectionState.NotConnected, device.Connection.State);
            Assert.Equal("Not Connected", device.Connection.ConnectionDescription);
            Assert.False(channel.IsOpen);
            Assert.False(device.PollingOn);
            Assert.Null(device.Channel);
            Assert.Equal(RequestState.Disconnected, device.Requesting);
            // CanConnect turning true again is what lets the same device reconnect just below
            // without any new setup.
            Assert.True(device.Connection.CanConnect());

            // A link that is already closed, as by the unit: closing still ends NotConnected.
            device.Connection.ConnectToIp();
            Assert.True(WaitFor(() => device.PollingOn), "polling did not start again");
            // Closing the channel directly leaves the Connection still in its connected state;
            // that is the case CloseConnectionIfOpen has to bring back to NotConnected.
            device.Connection.Channel.Close();
            device.CloseConnectionIfOpen();
            Assert.Equal(SgConnectionState.NotConnected, device.Connection.State);
            Assert.True(device.Connection.CanConnect());
        }

        [Fact]
        public void SerializerReadsFirmwareAndSerialAndSendsANewSerialNumber()
        {
            var unit = StartUnit();
            var serializer = new Sg1000Serializer();
            serializer.Connection.IpAddress = "127.0.0.1";
            serializer.Connection.IpPort = unit.Port;
            // Registered before connecting, so a failed assertion below still closes the
            // connection.
            _cleanup.Add(serializer.CloseConnectionIfOpen);

            serializer.Connection.ConnectToIp();
            // The failure message is evaluated after WaitFor returns, so a timeout shows the last
            // message the serializer reached.
            Assert.True(WaitFor(() => serializer.Message == "Serial number requested. Currently set to GT24051401"), serializer.Message);
            Assert.Equal(12, serializer.FirmwareInfo.Version);

            serializer.SerialNumber.SerialNumber = "GT99000001";
            serializer.SendSerialNumber();
            // Checked without waiting, so SendSerialNumber must have its answer by the time it
            // returns.
            Assert.Equal("Serial number accepted.", serializer.Message);

            // Read back on a new connection.
            serializer.Connection.Disconnect();
            serializer.Connection.ConnectToIp();
            Assert.True(WaitFor(() => serializer.Message == "Serial number requested. Currently set to GT99000001"), serializer.Message);
        }

        [Fact]
        public void TooOldFirmwareStopsBeforePolling()
        {
            // The replaced firmware string gives Version 10 instead of the shipped 12, and
            // IsCompatible is false for it.
            var unit = StartUnit(objects => objects["1.2"] = Encoding.ASCII.GetBytes("B1.1.0.010-2023_01_10-08:00:00"));
            var device = Connect(unit.Port);

            // The null-conditional chain compared with == true treats a message that is still null
            // as not yet arrived.
            Assert.True(WaitFor(() => device.FirmwareInfo?.VersionMessage?.StartsWith("Firmware is not up to date") == true));
            Assert.Equal(10, device.FirmwareInfo.Version);
            Assert.False(device.FirmwareInfo.IsCompatible);
            Assert.False(device.PollingOn);
            // Nothing after the firmware check is read: LogStatus and Status stay null.
            Assert.Null(device.LogStatus);
            Assert.Null(device.Status);
        }

        [Fact]
        public void ConnectionRefusedLeavesTheDeviceNotConnected()
        {
            // Binding to port 0 obtains a free port, and stopping the listener right away leaves
            // nothing listening there, so the connect is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var device = Connect(port);

            // Checked without waiting, so a refused connect must already be settled when
            // ConnectToIp returns.
            Assert.Equal(SgConnectionState.NotConnected, device.Connection.State);
            Assert.Equal($"Not Connected. Failed to connect to 127.0.0.1: {port}", device.Connection.ConnectionDescription);
            Assert.Null(device.FirmwareInfo);
        }

        [Fact]
        public void UnitThatNeverAnswersTimesOut()
        {
            // A plain listener that accepts the connection and never answers.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _cleanup.Add(listener.Stop);

            // A one-second message timeout keeps the wait for the missing firmware answer short.
            var device = Connect(((IPEndPoint)listener.LocalEndpoint).Port, timeoutSeconds: 1);
            // The handshake completes against the listener's backlog before this accept, so the
            // device is already connected. Closing the accepted client is left to cleanup.
            _cleanup.Add(listener.AcceptTcpClient().Close);

            Assert.Equal(SgConnectionState.EthernetTcp, device.Connection.State);
            Assert.True(WaitFor(() => device.FirmwareInfo?.FirmwareVersion == "Unknown, no response"));
            Assert.False(device.PollingOn);
            Assert.Null(device.MmuInfo.UnitLocation1);
        }

        [Fact]
        public void NegativeAcknowledgeInTheMiddleOfTheSummaryLogKeepsTheFirstBatch()
        {
            // Removing the second batch makes the unit refuse that request, while the first batch
            // of 11 is still answered.
            var device = ConnectAndPoll(StartUnit(objects => objects.Remove("17.10.0.12.11")));
            var watch = Stopwatch.StartNew();

            device.ReadSummaryLog();

            // The refusal ends the read at once, without waiting out the 2 s timeout.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(1.5), $"took {watch.Elapsed}");
            Assert.Equal(11, device.SummaryLog.SummaryLog.Count);
            Assert.True(device.PollingOn);
        }

        [Fact]
        public void EventLogTheUnitDoesNotHoldStaysEmpty()
        {
            var device = ConnectAndPoll(StartUnit());

            device.PollingOn = false;
            // Index 9 lies beyond the event logs the summary log refers to, which are 1 and 2.
            var log = device.GetEventLog(9);
            device.PollingOn = true;

            Assert.Equal(MmuEventType.None, log.EventType);
            Assert.Null(log.ReplayLog);
            Assert.DoesNotContain(log.SignalHeads, h => h.Red || h.Faulted);
            Assert.DoesNotContain("Replay Log", log.ToString());
        }

        private DeviceStandIn StartUnit(Action<IDictionary<string, byte[]>> change = null)
        {
            var objects = DeviceStandIn.LoadUnitFile(Path.Combine(AppContext.BaseDirectory, "unit.json"));
            change?.Invoke(objects);
            var unit = new DeviceStandIn(objects);
            unit.Start(0);
            _cleanup.Add(unit.Stop);
            return unit;
        }

        private Sg1000Device Connect(int port, TransportType transport = TransportType.Tcp, int timeoutSeconds = 2)
        {
            var device = new Sg1000Device(new Sg1000Settings
            {
                DefaultIpAddress = "127.0.0.1",
                DefaultIpPort = port,
                MessageTimeoutSeconds = timeoutSeconds,
                DefaultTransportType = transport,
                DataFolder = Path.GetTempPath()
            });
            _cleanup.Add(device.CloseConnectionIfOpen);
            // As the Connect command.
            device.Connection.ConnectToIp();
            return device;
        }

        /// <summary>
        /// Connects and waits until the reads on connect are done and a poll cycle reached the AC
        /// voltages.
        /// </summary>
        private Sg1000Device ConnectAndPoll(DeviceStandIn unit, TransportType transport = TransportType.Tcp)
        {
            var device = Connect(unit.Port, transport);
            Assert.True(WaitFor(() => device.AcVoltages?.CurrentAc > 0), "the unit was not read and polled");
            return device;
        }

        /// <summary>
        /// Checks the condition every 20 ms and returns true as soon as it holds; it returns false
        /// once more than the given seconds (15 by default) have passed. Exceptions thrown by the
        /// condition propagate, which is why the callers use null-conditional access.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        private static byte[] Changed(byte[] body, int index, byte value)
        {
            // Copies first because one array can sit under several keys, as in the summary log
            // limit test, and editing it in place would change all of those entries at once.
            var copy = (byte[])body.Clone();
            copy[index] = value;
            return copy;
        }

        private static bool Compatible(ProgramCardMessage card, int channel, int other)
        {
            // Single throws when a channel number is missing or appears twice, so a malformed card
            // fails the test instead of giving a wrong answer.
            return card.Channels.Single(c => c.ChannelNumber == channel).CompatibleChannels.Single(c => c.ChannelNumber == other).IsCompatible;
        }
    }
}
