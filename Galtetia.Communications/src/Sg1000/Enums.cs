using System.ComponentModel;

namespace Galtetia.Communications.Sg1000
{
    /// <summary>
    /// Steps of one status poll cycle; WaitForNextPoll marks the idle gap before the cycle starts
    /// again.
    /// </summary>
    public enum StatusPollStep
    {
        StatusMessage,
        DcVoltageMessage,
        AcVoltageMessage,
        RygVoltages,
        WaitForNextPoll,
    }

    public enum TransportType
    {
        [Description("TCP / IP")]
        Tcp,
        [Description("UDP / IP")]
        Udp
    }

    public enum UnitConnectionType
    {
        Usb,
        Ethernet
    }

    public enum UnitVoltageType : int
    {
        /// <summary>
        /// The underlying value is the nominal voltage itself, so casting to int yields 110 or 220.
        /// </summary>
        Voltage110 = 110,
        Voltage220 = 220
    }

    /// <summary>
    /// State of the link to the unit; NotConnected is the default. EthernetTcp, EthernetUdp and
    /// Usb name the transport of a live connection.
    /// </summary>
    public enum SgConnectionState
    {
        NotConnected = 0,
        Connecting,
        Connected,
        Listening,
        Disconnecting,
        Disconnected,
        EthernetTcp,
        EthernetUdp,
        Usb
    }

    /// <summary>
    /// Whether the device has a link and whether a multi-step read is under way on it.
    /// </summary>
    public enum RequestState
    {
        Disconnected,
        Connected,
        Active
    }
}
