/*
 * Keeps one stream channel to the device, opened over Ethernet TCP or UDP on request, or over USB
 * when the USB notifier reports a device. The result is tracked in State. Each successful open
 * replaces the ADR Listener and Sender with new ones bound to the new channel's streams, then sets
 * State and raises Connected. Every connection attempt closes any open channel first, so only one
 * channel is in use at a time. A failure leaves State at NotConnected, with the reason in
 * ConnectionDescription.
 */
using System;
using Galtetia.Communications.Ethernet;
using Peek.Common;
using Peek.Common.Gui.ViewModel;
using Peek.Devices.DataCollection.ADR;
using NotifyPropertyChangedBase = Peek.Common.NotifyPropertyChangedBase;

namespace Galtetia.Communications.Sg1000
{
    public class ConnectionManager : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Disconnect and USB removal raise this, but CloseConnectionIfOpen does not.
        /// </summary>
        public EventHandler Disconnected;

        /// <summary>
        /// The PresentChanged handler, attached in the constructor, drives USB connects and
        /// disconnects.
        /// </summary>
        private Sg1000Notifier _usbNotifier = new Sg1000Notifier();
        private string _ipAddress = "192.168.1.15";
        private int _ipPort = 10001;
        private StreamChannelBase _channel;
        private string _connectionDescription = "Not Connected";
        private bool _showCommStatistics;
        private SgConnectionState _state;

        /// <summary>
        /// Transport reads and writes the selection held here, and the parameterless ConnectToIp
        /// chooses TCP or UDP from it.
        /// </summary>
        public OptionSet<TransportType> TransportTypeOptions { get; } = OptionSet<TransportType>.BuildFromEnumeration<TransportType>(Resources.ResourceManager);

        public event EventHandler Connected;

        public ConnectionManager()
        {
            _usbNotifier.PresentChanged += UsbNotifierOnPresentChanged;
        }

        protected virtual void OnConnected(EventArgs e)
        {
            Connected?.Invoke(this, e);
        }

        protected virtual void OnDisconnected(EventArgs e)
        {
            Disconnected?.Invoke(this, e);
        }

        public string ConnectionDescription
        {
            get => _connectionDescription;
            set => SetField(ref _connectionDescription, value);
        }

        public StreamChannelBase Channel => _channel;

        public TransportType Transport
        {
            get => TransportTypeOptions.SelectedValue;
            set => TransportTypeOptions.SelectedValue = value;
        }

        public string IpAddress
        {
            get => _ipAddress;
            set
            {
                // CanConnect depends on the address and port, so its change is announced only when
                // SetField reports a new value.
                if (SetField(ref _ipAddress, value))
                {
                    OnPropertyChanged("CanConnect");
                }
            }
        }

        public int IpPort
        {
            get => _ipPort;
            set
            {
                if (SetField(ref _ipPort, value))
                {
                    OnPropertyChanged("CanConnect");
                }
            }
        }

        public bool ShowCommStatistics
        {
            get => _showCommStatistics;
            set => SetField(ref _showCommStatistics, value);
        }

        public AdrSend Sender { get; set; }

        public AdrListener Listener { get; set; }

        public SgConnectionState State
        {
            get => _state;
            set => SetField(ref _state, value);
        }

        /// <summary>
        /// IsConnected and Open are both true for the Usb, EthernetTcp and EthernetUdp states, and
        /// both are false for NotConnected and Disconnecting.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return State == SgConnectionState.EthernetTcp || State == SgConnectionState.EthernetUdp || State == SgConnectionState.Usb;
            }
        }

        public bool Open
        {
            get
            {
                return State == SgConnectionState.Usb || State == SgConnectionState.EthernetUdp ||
                       State == SgConnectionState.EthernetTcp;
            }
        }

        /// <summary>
        /// This requires a non-empty address, a port from 1 to 65535 and a State of NotConnected.
        /// It does not check the address format.
        /// </summary>
        public bool CanConnect()
        {
            return !string.IsNullOrEmpty(IpAddress) && (IpPort > 0 && IpPort <= 65535) &&
                   State == SgConnectionState.NotConnected;
        }

        public bool CanDisconnect()
        {
            return State != SgConnectionState.NotConnected && State != SgConnectionState.Disconnecting;
        }

        /// <summary>
        /// This overload always uses TCP, whatever transport is selected. The arguments are stored
        /// in IpAddress and IpPort before the open, so they remain even when the open fails.
        /// </summary>
        public void ConnectToIp(string ipAddress, int port)
        {
            if (_channel != null && _channel.IsOpen)
            {
                _channel.Close();
            }

            IpAddress = ipAddress;
            IpPort = port;
            _channel = new EthernetChannelTcp() { IpAddress = IpAddress, IpPort = IpPort};
            if (_channel.Open())
            {
                InitializeListenerAndSender();
                State = SgConnectionState.EthernetTcp;
                ConnectionDescription = $"{ipAddress}: {port}";
                OnConnected(new EventArgs());
            }
            else
            {
                State = SgConnectionState.NotConnected;
                ConnectionDescription = $"Not Connected. Failed to connect to {ipAddress}: {port}";

            }
        }

        /// <summary>
        /// This acts only on an open channel. With no channel, or a closed one, State is left as it
        /// is and Disconnected is not raised.
        /// </summary>
        public void Disconnect()
        {
            if (_channel != null && _channel.IsOpen)
            {
                _channel.Close();
                State = SgConnectionState.NotConnected;
                ConnectionDescription = "Not Connected";
                OnDisconnected(new EventArgs());
            }
        }

        public void ConnectToIp()
        {
            if (_channel != null && _channel.IsOpen)
            {
                _channel.Close();
            }

            ConnectionDescription = $"Connecting to {IpAddress} on port {IpPort}...";

            // Any transport other than Tcp or Udp leaves no channel, which leads to the
            // unknown-transport branch below.
            switch (TransportTypeOptions.SelectedValue)
            {
                case TransportType.Tcp:
                    _channel = new EthernetChannelTcp() { IpAddress = IpAddress, IpPort = IpPort };
                    break;
                case TransportType.Udp:
                    _channel = new EthernetChannelUdp() { IpAddress = IpAddress, IpPort = IpPort };
                    break;
                default:
                    _channel = null;
                    break;
            }

            if (_channel != null)
            {
                if (_channel.Open())
                {
                    InitializeListenerAndSender();
                    // State follows the channel's actual type, so a UDP channel reports
                    // EthernetUdp.
                    State = _channel is EthernetChannelUdp ? SgConnectionState.EthernetUdp : SgConnectionState.EthernetTcp;
                    ConnectionDescription = $"Ethernet: {IpAddress}: {IpPort}";
                    OnConnected(new EventArgs());
                }
                else
                {
                    State = SgConnectionState.NotConnected;
                    ConnectionDescription = $"Not Connected. Failed to connect to {IpAddress}: {IpPort}";

                }
            }
            else
            {
                State = SgConnectionState.NotConnected;
                ConnectionDescription = "Not Connected.Unknown transport type selected";
            }
            
        }

        /// <summary>
        /// Disconnecting is set first so CanDisconnect is false during the close. A channel that is
        /// already closed is not closed again, and State still ends NotConnected.
        /// </summary>
        public void CloseConnectionIfOpen()
        {
            // Unlike Disconnect, this method raises no Disconnected event.
            if (State != SgConnectionState.NotConnected)
            {
                State = SgConnectionState.Disconnecting;
                if (_channel.IsOpen)
                {
                    _channel.Close();
                }
                State = SgConnectionState.NotConnected;
            }  
        }

        /// <summary>
        /// A USB arrival takes over the link: any open channel, including an Ethernet one, is
        /// closed and replaced by the notifier's channel. A removal disconnects only when the link
        /// is not Ethernet, so unplugging USB leaves a TCP or UDP session running. In the USB case
        /// it closes any channel and raises Disconnected, even if nothing was connected.
        /// </summary>
        private void UsbNotifierOnPresentChanged(object sender, EventArgs e)
        {
            if (_usbNotifier.Present)
            {
                if (_channel != null && _channel.IsOpen)
                {
                    _channel.Close();
                }
                _channel = null;
                // The as cast yields null when the notifier's channel is not a StreamChannelBase,
                // and in that case State and the description are left unchanged.
                _channel = _usbNotifier.GetChannel() as StreamChannelBase;
                if (_channel != null)
                {
                    if (_channel.Open())
                    {
                        InitializeListenerAndSender();
                        ConnectionDescription = @"USB: " + _usbNotifier.Description;
                        State = SgConnectionState.Usb;
                        OnConnected(new EventArgs());
                    }
                    else
                    {
                        State = SgConnectionState.NotConnected;
                        ConnectionDescription = @"Not Connected. " + _channel.Description;

                    }
                }
            }
            else
            {
                if (State != SgConnectionState.EthernetTcp && State != SgConnectionState.EthernetUdp)
                {
                    _channel?.Close();
                    ConnectionDescription = _usbNotifier.Description;
                    State = SgConnectionState.NotConnected;
                    OnDisconnected(new EventArgs());
                }
            }
        }

        /// <summary>
        /// This runs after a successful open and before State changes and Connected is raised.
        /// Handlers therefore find a Listener reading the channel's input and a Sender writing its
        /// output.
        /// </summary>
        private void InitializeListenerAndSender()
        {
            Listener = new AdrListener(_channel.Input);
            Sender = new AdrSend { OutputStream = _channel.Output };
        }
    }

    
}
