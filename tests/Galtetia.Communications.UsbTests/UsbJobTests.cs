using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceManagement;
using Galtetia.Communications.Sg1000;
using Galtetia.Communications.USB;
using Sg1000DeviceStandIn;
using Xunit;

namespace Galtetia.Communications.UsbTests
{
    /// <summary>
    /// The USB job: the unit is announced through the DeviceManagement stand-in, and its serial
    /// line is a pseudo-terminal linked as COMn in the working folder, bridged by socat to the
    /// device stand-in.
    /// </summary>
    public class UsbJobTests : IDisposable
    {
        private const string UnitInterface = @"\\?\USB#VID_1FC9&PID_2002#0001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
        private readonly List<Action> _cleanup = new List<Action>();

        public void Dispose()
        {
            foreach (var action in Enumerable.Reverse(_cleanup))
            {
                action();
            }
        }

        [Fact]
        public void UnitPluggedInConnectsOverUsbAndUnpluggingClosesOnlyTheUsbLink()
        {
            var unit = new DeviceStandIn(DeviceStandIn.LoadUnitFile(Path.Combine(AppContext.BaseDirectory, "unit.json")));
            unit.Start(0);
            _cleanup.Add(unit.Stop);
            var device = new Sg1000Device(new Sg1000Settings { DefaultIpAddress = "127.0.0.1", DefaultIpPort = unit.Port, MessageTimeoutSeconds = 2 });
            _cleanup.Add(device.CloseConnectionIfOpen);
            _cleanup.Add(() => DeviceNotification.Remove(UnitInterface));

            // A port that cannot be opened: not connected, with the reason.
            DeviceNotification.Arrive(UnitInterface, "SG-1000 MMU (COM48)");
            Assert.Equal(SgConnectionState.NotConnected, device.Connection.State);
            Assert.StartsWith("Not Connected. ", device.Connection.ConnectionDescription);
            Assert.True(device.Connection.ConnectionDescription.Length > "Not Connected. ".Length);
            DeviceNotification.Remove(UnitInterface);

            // Plugged in: connected over USB, the unit read and polled.
            BridgeSerialLine("COM47", unit.Port);
            DeviceNotification.Arrive(UnitInterface, "SG-1000 MMU (COM47)");
            Assert.Equal("USB: COM47", device.Connection.ConnectionDescription);
            Assert.Equal(SgConnectionState.Usb, device.Connection.State);
            Assert.Equal("USB: COM47", device.Connection.ConnectionDescription);
            Assert.True(WaitFor(() => device.AcVoltages?.CurrentAc > 0), "the unit was not read and polled over USB");
            Assert.Equal(12, device.FirmwareInfo.Version);
            Assert.Equal("Main St & 1st Ave", device.MmuInfo.UnitLocation1);
            Assert.True(device.PollingOn);

            // Unplugged: the USB link closes.
            var usbChannel = device.Connection.Channel;
            DeviceNotification.Remove(UnitInterface);
            Assert.Equal(SgConnectionState.NotConnected, device.Connection.State);
            Assert.False(usbChannel.IsOpen);
            Assert.False(device.PollingOn);

            // Plugged in again, then connected over Ethernet: unplugging leaves Ethernet alone.
            BridgeSerialLine("COM47", unit.Port);
            DeviceNotification.Arrive(UnitInterface, "SG-1000 MMU (COM47)");
            Assert.Equal(SgConnectionState.Usb, device.Connection.State);
            Assert.True(WaitFor(() => device.PollingOn), "polling did not start over USB");
            device.Connection.ConnectToIp();
            Assert.Equal(SgConnectionState.EthernetTcp, device.Connection.State);
            DeviceNotification.Remove(UnitInterface);
            Assert.Equal(SgConnectionState.EthernetTcp, device.Connection.State);
            Assert.True(device.Connection.Channel.IsOpen);
        }

        [Fact]
        public void NotifierIgnoresADeviceOfAnotherVendorOrProduct()
        {
            var notifier = new UsbSerialPortNotifier();
            _cleanup.Add(notifier.Dispose);
            var changes = 0;
            notifier.PresentChanged += (s, e) => changes++;

            foreach (var other in new[] { @"\\?\USB#VID_0403&PID_6001#A1#{a5dcbf10-6530-11d2-901f-00c04fb951ed}", @"\\?\USB#VID_1FC9&PID_0003#A2#{a5dcbf10-6530-11d2-901f-00c04fb951ed}" })
            {
                DeviceNotification.Arrive(other, "USB Serial Port (COM5)");
                DeviceNotification.Remove(other);
            }

            Assert.False(notifier.Present);
            Assert.Equal(0, changes);
            Assert.Equal("Not Connected", notifier.Description);
        }

        [Fact]
        public void UnitWhoseNameGivesNoPortIsNotReported()
        {
            _cleanup.Add(() => DeviceNotification.Remove(UnitInterface));
            // Attached before the notifier starts, under a name without "(COMn)".
            DeviceNotification.Arrive(UnitInterface, "SG-1000 MMU");
            var notifier = new UsbSerialPortNotifier();
            _cleanup.Add(notifier.Dispose);
            Assert.False(notifier.Present);

            // Arriving with no name at all.
            DeviceNotification.Arrive(UnitInterface, null);
            Assert.False(notifier.Present);
            Assert.Equal("Not Connected", notifier.Description);
        }

        /// <summary>
        /// The unit's serial line: a pseudo-terminal linked as the port's name in the working
        /// folder, where the serial port opens it, joined to the stand-in's TCP port.
        /// </summary>
        private void BridgeSerialLine(string portName, int port)
        {
            var link = Path.Combine(Environment.CurrentDirectory, portName);
            // A link left by a killed socat would point at another terminal.
            File.Delete(link);
            var socat = Process.Start(new ProcessStartInfo("socat", $"TCP:127.0.0.1:{port} PTY,link={link},raw,echo=0") { UseShellExecute = false });
            _cleanup.Add(() =>
            {
                if (!socat.HasExited)
                {
                    socat.Kill();
                }
                File.Delete(link);
            });
            Assert.True(WaitFor(() => File.Exists(link)), "socat did not link the serial line");
        }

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
    }
}
