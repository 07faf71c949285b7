// Stand-in for the DeviceManagement library (a wrapper of the Windows device-notification and
// SetupAPI device-set functions): the set of devices present, as SetupDiGetClassDevs gives it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceManagement
{
    /// <summary>
    /// One present device: its setup class and friendly name, e.g. "USB Serial Device (COM7)".
    /// </summary>
    public class DeviceInfo
    {
        internal DeviceInfo(Guid classGuid, string friendlyName, string devicePath)
        {
            ClassGuid = classGuid;
            FriendlyName = friendlyName;
            DevicePath = devicePath;
        }

        public Guid ClassGuid { get; }

        public string FriendlyName { get; }

        internal string DevicePath { get; }
    }

    /// <summary>
    /// A snapshot of the present devices that expose an interface of one class. The devices are
    /// those announced through DeviceNotification.Arrive and not yet removed; none otherwise.
    /// </summary>
    public sealed class DeviceInfoSet : IDisposable
    {
        /// <summary>
        /// The Ports setup class, under which serial (COM) devices are listed.
        /// </summary>
        internal static readonly Guid PortsClassGuid = new Guid("4D36E978-E325-11CE-BFC1-08002BE10318");

        private static readonly List<DeviceInfo> Present = new List<DeviceInfo>();
        private readonly List<DeviceInfo> _devices;
        private readonly DeviceInterface _interface;

        private DeviceInfoSet(DeviceInterface deviceInterface, List<DeviceInfo> devices)
        {
            _interface = deviceInterface;
            _devices = devices;
        }

        public static DeviceInfoSet GetPresent(DeviceInterface deviceInterface)
        {
            lock (Present)
            {
                // Every announced device is a USB device, so it exposes the USB device interface.
                var devices = deviceInterface.InterfaceClassGuid == DeviceInterfacesClasses.GUID_DEVINTERFACE_USB_DEVICE
                    ? Present.ToList()
                    : new List<DeviceInfo>();
                return new DeviceInfoSet(deviceInterface, devices);
            }
        }

        public IEnumerable<DeviceInfo> GetDevices()
        {
            return _devices;
        }

        public IEnumerable<DeviceInterfaceData> GetDeviceInterfaceData(DeviceInfo info)
        {
            return _devices.Contains(info) ? new[] { new DeviceInterfaceData(info.DevicePath) } : new DeviceInterfaceData[0];
        }

        /// <summary>
        /// Whether the set was built for an interface class, so that its devices have interface
        /// data.
        /// </summary>
        public bool HasInterface()
        {
            return _interface != null;
        }

        public void Dispose()
        {
        }

        internal static void Add(string devicePath, string friendlyName)
        {
            lock (Present)
            {
                Present.RemoveAll(d => string.Equals(d.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
                Present.Add(new DeviceInfo(PortsClassGuid, friendlyName, devicePath));
            }
        }

        internal static void Remove(string devicePath)
        {
            lock (Present)
            {
                Present.RemoveAll(d => string.Equals(d.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
