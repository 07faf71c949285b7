// Stand-in for the DeviceManagement library (a wrapper of the Windows device-notification and
// SetupAPI device-set functions): device interface classes and device interfaces.
using System;

namespace DeviceManagement
{
    /// <summary>
    /// Device interface class GUIDs.
    /// </summary>
    public static class DeviceInterfacesClasses
    {
        public static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
    }

    /// <summary>
    /// A device interface class, or one interface of it when Name (the interface path) is set.
    /// </summary>
    public class DeviceInterface
    {
        public DeviceInterface(Guid interfaceClassGuid)
        {
            InterfaceClassGuid = interfaceClassGuid;
        }

        internal DeviceInterface(Guid interfaceClassGuid, string name) : this(interfaceClassGuid)
        {
            Name = name;
        }

        internal Guid InterfaceClassGuid { get; }

        public string Name { get; }
    }

    /// <summary>
    /// One interface of a device; DevicePath opens it.
    /// </summary>
    public class DeviceInterfaceData
    {
        internal DeviceInterfaceData(string devicePath)
        {
            DevicePath = devicePath;
        }

        public string DevicePath { get; }
    }
}
