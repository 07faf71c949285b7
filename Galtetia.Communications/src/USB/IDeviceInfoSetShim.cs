/*
 * Declares two lookups that return an int serial port, one for a given device and one for the
 * first attached matching device.
 */
using System;

namespace Galtetia.Communications.USB
{
    public interface IDeviceInfoSetShim
    {
        int GetSerialPortForDevice(DeviceInterfaceShim args);
        int GetSerialPortForFirstAttachedDevice(
            Guid deviceClassGuid,
            string vendorAndProduct
        );
    }
}
