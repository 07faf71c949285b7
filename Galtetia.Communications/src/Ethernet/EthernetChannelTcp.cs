/*
 * Opens a TCP connection with Nagle's algorithm off (NoDelay) and hands the one NetworkStream out
 * as both Input and Output. Open always calls Close first, so a repeated Open drops the earlier
 * connection. On a timeout or an error it disposes the new client, puts the reason in Description
 * and the log, and returns false with the channel left closed.
 */
using System;
using System.IO;
using System.Net.Sockets;
using log4net;

namespace Galtetia.Communications.Ethernet
{
    /// <summary>
    /// A TCP connection to the unit at IpAddress:IpPort; one network stream serves as Input and
    /// Output. Open gives up after a few seconds and leaves the reason in Description.
    /// </summary>
    public class EthernetChannelTcp : StreamChannelBase
    {
        private const int ConnectTimeoutMilliseconds = 3000;
        private readonly ILog _logger = LogManager.GetLogger(typeof(EthernetChannelTcp));
        private TcpClient _client;
        private NetworkStream _stream;

        public string IpAddress { get; set; }

        public int IpPort { get; set; }

        public override Stream Input => _stream;

        public override Stream Output => _stream;

        /// <summary>
        /// TcpClient.Connected reflects the last socket operation, so a connection the peer has
        /// closed can still read as open until a read or write fails.
        /// </summary>
        public override bool IsOpen => _client != null && _client.Connected;

        public override bool Open()
        {
            Close();
            var client = new TcpClient { NoDelay = true };
            try
            {
                // Wait returns false when the timeout passes first, and throws an
                // AggregateException when the connect fails; the catch below unwraps that
                // exception with GetBaseException.
                if (!client.ConnectAsync(IpAddress, IpPort).Wait(ConnectTimeoutMilliseconds))
                {
                    client.Dispose();
                    // Integer division, so 3000 gives 3; a value such as 2500 would show as 2.
                    Description = $"No answer from {IpAddress}:{IpPort} within {ConnectTimeoutMilliseconds / 1000} seconds";
                    _logger.Warn(Description);
                    return false;
                }
            }
            catch (Exception ex)
            {
                client.Dispose();
                Description = $"Cannot connect to {IpAddress}:{IpPort}: {ex.GetBaseException().Message}";
                _logger.Warn(Description);
                return false;
            }

            // The fields are assigned only after success, so a failed Open leaves IsOpen false and
            // Input and Output null.
            _client = client;
            _stream = client.GetStream();
            Description = $"TCP {IpAddress}:{IpPort}";
            return true;
        }

        public override bool Close()
        {
            _stream?.Dispose();
            _client?.Dispose();
            _stream = null;
            _client = null;
            return true;
        }
    }
}
