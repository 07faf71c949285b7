/*
 * Finds the COM port number of an attached USB device by reading its friendly name and taking the
 * digits from a trailing "(COMn)". Both public methods end in GetSerialPortFromName, so 0 means no
 * port, whether the device is absent, has no friendly name, or its name lacks the pattern. One
 * path starts from a known interface and finds the device whose interface path equals its name.
 * The other scans present USB devices for the first with a given class GUID.
 */
using DeviceManagement;
using log4net;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Galtetia.Communications.USB
{
    internal class DeviceInfoSetShim : IDeviceInfoSetShim
    {
        /// <summary>
        /// Gives 0 when no present device has an interface path equal to this interface's name,
        /// because GetFriendlyName then returns null.
        /// </summary>
        public int GetSerialPortForDevice(DeviceInterfaceShim args)
        {
            return GetSerialPortFromName(GetFriendlyName(args.DeviceInterface));
        }

        /// <summary>
        /// Takes the digits inside a trailing "(COMn)", e.g. "USB Serial Device (COM7)" gives 7. A
        /// missing name or one without that pattern gives 0, no port.
        /// </summary>
        private static int GetSerialPortFromName(string name)
        {
            var match = Regex.Match(name ?? string.Empty, @".*\(COM(\d+)\)");
            return match.Success ? int.Parse(match.Groups[1].ToString()) : 0;
        }

        public int GetSerialPortForFirstAttachedDevice(Guid deviceClassGuid, string vendorAndProduct)
        {
            _logger.Debug($"Scanning attached USB devices.");
            // Only devices present now that expose the generic USB device interface are
            // enumerated, and the set is disposed when the scan ends.
            using (var set = DeviceInfoSet.GetPresent(new DeviceInterface(DeviceInterfacesClasses.GUID_DEVINTERFACE_USB_DEVICE)))
            {
                var deviceInfo = set.GetDevices().FirstOrDefault(p =>
                {
                    if (p.ClassGuid.Equals(deviceClassGuid))
                    {
                        var interfaces = set.GetDeviceInterfaceData(p);
                        // vendorAndProduct is tested as a substring of each interface path, with
                        // both lowered, so case does not matter. The first matching device wins
                        // even if several are attached.
                        return interfaces.Any(i => i.DevicePath.ToLowerInvariant().Contains(vendorAndProduct.ToLowerInvariant()));
                    }
                    return false;
                });

                // No device passed both the class GUID and the path test.
                if (deviceInfo == null)
                {
                    _logger.DebugFormat("No device found with ClassGuid matching {0} and DevicePath containing {1}",
                        deviceClassGuid, vendorAndProduct);
                    return 0;
                }

                var foundDeviceFriendlyName = string.Empty;
                // EntryPointNotFoundException leaves the name empty, and the following parse then
                // gives 0, no port.
                try
                {
                    foundDeviceFriendlyName = deviceInfo.FriendlyName;
                }
                catch (EntryPointNotFoundException)
                {
                    _logger.Debug($"Friendly name not supported. Cannot determine serial port this device is attached to.");
                }

                _logger.DebugFormat("First device with ClassGuid matching {0} found. Friendly name: {1}", deviceClassGuid, foundDeviceFriendlyName);

                return GetSerialPortFromName(foundDeviceFriendlyName);
            }
        }

        private static string GetFriendlyName(DeviceInterface deviceInterface)
        {
            using (var deviceInfoSet = DeviceInfoSet.GetPresent(deviceInterface))
            {
                foreach (var deviceInfo in deviceInfoSet.GetDevices())
                {
                    if (deviceInfoSet.HasInterface())
                    {
                        var foundInterface = deviceInfoSet.GetDeviceInterfaceData(deviceInfo)
                            .Where(x => string.Equals(x.DevicePath, deviceInterface.Name, StringComparison.OrdinalIgnoreCase)).SingleOrDefault();
                        if (foundInterface != null)
                        {
                            return deviceInfo.FriendlyName;
                        }
                    }
                }
            }

            // A null here becomes 0 in GetSerialPortFromName, which treats null as an empty name.
            return null;
        }

        private readonly ILog _logger = LogManager.GetLogger(typeof(DeviceInfoSetShim));
    }
}
