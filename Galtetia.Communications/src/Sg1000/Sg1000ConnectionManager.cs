/*
 * Holds the stream channel, connection type, IP address and port used to reach a unit.
 */
namespace Galtetia.Communications.Sg1000
{
    using System.Net;

    public class Sg1000ConnectionManager
    {
        public StreamChannelBase Channel { get; private set; }
        public UnitConnectionType CurrentConnectionType { get; set; }
        public IPAddress IpAddress { get; set; }
        public int IpPort { get; set; }
    }
}
