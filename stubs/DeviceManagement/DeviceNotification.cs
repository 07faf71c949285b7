// Stand-in for the DeviceManagement library (a wrapper of the Windows device-notification and
// SetupAPI device-set functions): registration for device arrival and removal broadcasts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceManagement
{
    /// <summary>
    /// The kinds of device a notification can be registered for.
    /// </summary>
    public enum DeviceType
    {
        DeviceInterface
    }

    /// <summary>
    /// An arrival or removal broadcast: the kind of device and, for an interface, the interface.
    /// </summary>
    public class DeviceNotificationEventArgs : EventArgs
    {
        private readonly DeviceInterface _interface;

        internal DeviceNotificationEventArgs(DeviceType deviceType, DeviceInterface deviceInterface)
        {
            DeviceType = deviceType;
            _interface = deviceInterface;
        }

        internal DeviceType DeviceType { get; }

        public bool IsInterface()
        {
            return DeviceType == DeviceType.DeviceInterface;
        }

        public DeviceInterface GetInterface()
        {
            return _interface;
        }
    }

    /// <summary>
    /// Receives the broadcasts of the notifications it is attached to.
    /// </summary>
    public class DeviceNotificationHandler : IDisposable
    {
        public event EventHandler<DeviceNotificationEventArgs> DeviceArrival;

        public event EventHandler<DeviceNotificationEventArgs> DeviceRemoveComplete;

        internal void RaiseArrival(DeviceNotificationEventArgs e)
        {
            DeviceArrival?.Invoke(this, e);
        }

        internal void RaiseRemoveComplete(DeviceNotificationEventArgs e)
        {
            DeviceRemoveComplete?.Invoke(this, e);
        }

        public void Dispose()
        {
            DeviceArrival = null;
            DeviceRemoveComplete = null;
        }
    }

    /// <summary>
    /// A registration for device broadcasts, delivered to NotificationHandler until disposed.
    /// Arrive and Remove play the part of the operating system: they change the set of present
    /// devices (see DeviceInfoSet) and broadcast the change to every registration.
    /// </summary>
    public class DeviceNotification : IDisposable
    {
        private static readonly List<DeviceNotification> Registered = new List<DeviceNotification>();
        private DeviceType _deviceType;

        public DeviceNotificationHandler NotificationHandler { get; set; }

        public void Register(DeviceType deviceType)
        {
            _deviceType = deviceType;
            lock (Registered)
            {
                if (!Registered.Contains(this))
                {
                    Registered.Add(this);
                }
            }
        }

        public void Dispose()
        {
            lock (Registered)
            {
                Registered.Remove(this);
            }
        }

        /// <summary>
        /// A USB device plugged in: devicePath is its interface path (e.g. containing
        /// "USB#VID_1FC9&amp;PID_2002#"), friendlyName its name ending in "(COMn)".
        /// </summary>
        public static void Arrive(string devicePath, string friendlyName)
        {
            DeviceInfoSet.Add(devicePath, friendlyName);
            foreach (var notification in Receivers())
            {
                notification.NotificationHandler?.RaiseArrival(notification.EventArgsFor(devicePath));
            }
        }

        /// <summary>
        /// The USB device with this interface path unplugged.
        /// </summary>
        public static void Remove(string devicePath)
        {
            DeviceInfoSet.Remove(devicePath);
            foreach (var notification in Receivers())
            {
                notification.NotificationHandler?.RaiseRemoveComplete(notification.EventArgsFor(devicePath));
            }
        }

        private static List<DeviceNotification> Receivers()
        {
            lock (Registered)
            {
                return Registered.ToList();
            }
        }

        private DeviceNotificationEventArgs EventArgsFor(string devicePath)
        {
            return new DeviceNotificationEventArgs(_deviceType,
                new DeviceInterface(DeviceInterfacesClasses.GUID_DEVINTERFACE_USB_DEVICE, devicePath));
        }
    }
}
