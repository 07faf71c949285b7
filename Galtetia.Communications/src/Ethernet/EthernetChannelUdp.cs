/*
 * Wraps a connected UdpClient in a private Stream so that datagram traffic fits the same Input and
 * Output shape as the stream-based channels. Open closes any earlier stream, then connects the
 * client. For UDP that only fixes the default remote endpoint and sends nothing, so Open fails
 * only when the address cannot be used. On failure the client is disposed, the reason goes to
 * Description and the log, and Open returns false. Close disposes the wrapper, which disposes the
 * client and makes a Read blocked in another thread return 0. IsOpen only tests for a wrapper,
 * because UDP has no connection state to check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;

namespace Galtetia.Communications.Ethernet
{
    /// <summary>
    /// A datagram link to the unit at IpAddress:IpPort, seen as one stream for Input and Output:
    /// each Write sends one datagram, and Read serves the bytes of the datagrams received from
    /// the unit.
    /// </summary>
    public class EthernetChannelUdp : StreamChannelBase
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(EthernetChannelUdp));
        private UdpStream _stream;

        public string IpAddress { get; set; }

        public int IpPort { get; set; }

        public override Stream Input => _stream;

        public override Stream Output => _stream;

        public override bool IsOpen => _stream != null;

        public override bool Open()
        {
            Close();
            var client = new UdpClient();
            try
            {
                client.Connect(IpAddress, IpPort);
            }
            catch (Exception ex)
            {
                client.Dispose();
                Description = $"Cannot reach {IpAddress}:{IpPort}: {ex.Message}";
                _logger.Warn(Description);
                return false;
            }

            _stream = new UdpStream(client);
            Description = $"UDP {IpAddress}:{IpPort}";
            return true;
        }

        public override bool Close()
        {
            _stream?.Dispose();
            _stream = null;
            return true;
        }

        /// <summary>
        /// A stream over a connected UdpClient. Read keeps the rest of a datagram that does not
        /// fit the caller's buffer for the next Read, and throws TimeoutException when no
        /// datagram arrives within ReadTimeout (infinite by default). It answers 0 once the
        /// stream is disposed.
        /// </summary>
        private class UdpStream : Stream
        {
            private readonly UdpClient _client;
            /// <summary>
            /// Starts empty so the first Read goes straight to Receive; _datagramPosition is the
            /// index of the next unserved byte in it.
            /// </summary>
            private byte[] _datagram = new byte[0];
            private int _datagramPosition;
            /// <summary>
            /// Volatile because Dispose can run on another thread while Read is blocked in Receive,
            /// and Receive reads this flag to turn the resulting socket error into end of stream.
            /// </summary>
            private volatile bool _disposed;

            public UdpStream(UdpClient client)
            {
                _client = client;
            }

            public override bool CanRead => true;

            public override bool CanWrite => true;

            public override bool CanSeek => false;

            public override bool CanTimeout => true;

            /// <summary>
            /// Timeout.Infinite is -1; any other value becomes a deadline that Receive measures
            /// from the moment it starts waiting.
            /// </summary>
            public override int ReadTimeout { get; set; } = Timeout.Infinite;

            public override int WriteTimeout { get; set; } = Timeout.Infinite;

            public override int Read(byte[] buffer, int offset, int count)
            {
                // A new datagram is fetched only once the previous one is fully served, so one
                // Read never returns bytes of two datagrams.
                if (_datagramPosition >= _datagram.Length)
                {
                    var datagram = Receive();
                    if (datagram == null)
                    {
                        return 0;
                    }
                    _datagram = datagram;
                    _datagramPosition = 0;
                }

                // Example: a 20-byte datagram read with count 8 is served as 8, 8, then 4 bytes,
                // and only the fourth Read receives a new datagram.
                var served = Math.Min(count, _datagram.Length - _datagramPosition);
                Array.Copy(_datagram, _datagramPosition, buffer, offset, served);
                _datagramPosition += served;
                return served;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // Copies exactly count bytes starting at offset, and every call sends them at once
                // as one datagram. Nothing is buffered, which is why Flush is empty.
                var datagram = new byte[count];
                Array.Copy(buffer, offset, datagram, 0, count);
                _client.Send(datagram, count);
            }

            public override void Flush()
            {
            }

            protected override void Dispose(bool disposing)
            {
                // The flag is set before the client is disposed, so a Receive that fails because
                // of the disposal already sees _disposed and returns null instead of throwing. A
                // second Dispose does nothing.
                if (disposing && !_disposed)
                {
                    _disposed = true;
                    _client.Dispose();
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// The next non-empty datagram, or null once disposed. An ICMP error left by an
            /// earlier send (nothing listening yet) does not end the stream.
            /// </summary>
            private byte[] Receive()
            {
                // One watch spans all rounds of the loop, so skipped empty datagrams and swallowed
                // ICMP errors do not restart the read timeout.
                var watch = Stopwatch.StartNew();
                while (!_disposed)
                {
                    var timeout = Timeout.Infinite;
                    if (ReadTimeout != Timeout.Infinite)
                    {
                        // Remaining time: with ReadTimeout 2000 and 1500 ms already spent on
                        // skipped rounds, this wait gets 500 ms. At 0 or below it throws without
                        // waiting.
                        timeout = ReadTimeout - (int)watch.ElapsedMilliseconds;
                        if (timeout <= 0)
                        {
                            throw new TimeoutException("No datagram received within the read timeout");
                        }
                    }
                    // ConnectionRefused or ConnectionReset, which a later Receive can report after
                    // a send reached a closed port, are swallowed below while not disposed, and
                    // the loop waits again within the same deadline.
                    try
                    {
                        // A socket timeout of 0 means wait forever.
                        _client.Client.ReceiveTimeout = timeout == Timeout.Infinite ? 0 : timeout;
                        var remote = new IPEndPoint(IPAddress.Any, 0);
                        var datagram = _client.Receive(ref remote);
                        // An empty datagram is skipped and the loop waits again, so Read never
                        // returns 0 for a datagram; 0 always means the stream was disposed.
                        if (datagram.Length > 0)
                        {
                            return datagram;
                        }
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                    {
                        // A timeout that surfaces after Dispose is reported as end of stream
                        // rather than as a TimeoutException.
                        if (_disposed)
                        {
                            return null;
                        }
                        throw new TimeoutException("No datagram received within the read timeout", ex);
                    }
                    catch (SocketException ex) when (!_disposed && (ex.SocketErrorCode == SocketError.ConnectionRefused || ex.SocketErrorCode == SocketError.ConnectionReset))
                    {
                    }
                    catch (Exception) when (_disposed)
                    {
                        // Any other failure after Dispose, such as the socket being closed under a
                        // blocked Receive, ends the stream. Before Dispose, such failures
                        // propagate to the caller of Read.
                        return null;
                    }
                }
                // Reached only when the stream was disposed before the wait or between rounds of
                // the loop.
                return null;
            }

            /// <summary>
            /// Length, Position, Seek and SetLength all throw NotSupportedException, consistent
            /// with CanSeek being false.
            /// </summary>
            public override long Length => throw new NotSupportedException();

            public override long Position
            {
                get => throw new NotSupportedException();
                set => throw new NotSupportedException();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }
        }
    }
}
