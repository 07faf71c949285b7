/*
 * Wraps an optional device interface and copies its Name when one is given. With no device, Name
 * stays null unless set from within the assembly.
 */
using DeviceManagement;

namespace Galtetia.Communications.USB
{
    public class DeviceInterfaceShim
    {
        public DeviceInterfaceShim(DeviceInterface device = null)
        {
            DeviceInterface = device;
            if (device != null)
            {
                Name = device.Name;
            }
        }

        public string Name { get; internal set; }

        internal DeviceInterface DeviceInterface { get; private set; }
    }
}
