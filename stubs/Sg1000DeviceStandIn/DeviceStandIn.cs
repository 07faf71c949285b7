// Stand-in for the SG-1000 unit: a plain replacement that answers ADR requests from a map of
// object paths to reply bodies. It holds no logic of the unit; the project's code computes
// everything from the bytes it serves.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Peek.Devices.DataCollection.ADR;

namespace Sg1000DeviceStandIn
{
    /// <summary>
    /// Answers ADR frames on 127.0.0.1, TCP and UDP on one port. The map goes from an object path
    /// (the request's path levels joined with '.', e.g. "17.6.0.1.12") to the body of the reply: a
    /// get answers the body stored under its exact path (D), else a negative acknowledge (N); a set
    /// stores its data under its path, so a later get returns it, and is accepted (A). A reply
    /// repeats the request's sequence number and has 0 path levels.
    /// </summary>
    public class DeviceStandIn
    {
        private readonly ConcurrentDictionary<string, byte[]> _objects;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _tcpListener;
        private UdpClient _udpClient;

        public DeviceStandIn(IDictionary<string, byte[]> objects)
        {
            _objects = new ConcurrentDictionary<string, byte[]>(objects);
        }

        /// <summary>
        /// The objects the unit holds, sets included.
        /// </summary>
        public IDictionary<string, byte[]> Objects => _objects;

        /// <summary>
        /// The port bound by Start.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Reads a unit file: a JSON object from object path to the body as hex. Comments are
        /// allowed, and spaces inside the hex only group the fields.
        /// </summary>
        public static Dictionary<string, byte[]> LoadUnitFile(string path)
        {
            var options = new JsonSerializerOptions
            {
                ReadCommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            };
            var hex = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), options);
            return hex.ToDictionary(entry => entry.Key, entry => Convert.FromHexString(entry.Value.Replace(" ", "")));
        }

        /// <summary>
        /// Listens on 127.0.0.1, TCP and UDP on the given port; port 0 picks a port free for both.
        /// </summary>
        public void Start(int port)
        {
            for (var attempt = 1; ; attempt++)
            {
                _tcpListener = new TcpListener(IPAddress.Loopback, port);
                _tcpListener.Start();
                Port = ((IPEndPoint)_tcpListener.LocalEndpoint).Port;
                try
                {
                    _udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
                    break;
                }
                catch (SocketException) when (port == 0 && attempt < 10)
                {
                    // The TCP port's UDP twin is taken: try another free port.
                    _tcpListener.Stop();
                }
            }

            new Thread(AcceptClients) { IsBackground = true, Name = "Stand-in TCP" }.Start();
            new Thread(ServeDatagrams) { IsBackground = true, Name = "Stand-in UDP" }.Start();
        }

        /// <summary>
        /// Stops listening and closes every client connection.
        /// </summary>
        public void Stop()
        {
            _tcpListener?.Stop();
            _udpClient?.Close();
            lock (_clients)
            {
                foreach (var client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    var client = _tcpListener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => ServeClient(client)) { IsBackground = true, Name = "Stand-in TCP client" }.Start();
                }
            }
            catch (SocketException)
            {
                // Stopped.
            }
            catch (InvalidOperationException)
            {
                // Stopped: the listener was disposed, or stopped between two accepts.
            }
        }

        private void ServeClient(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                byte[] request;
                while ((request = AdrFrame.Read(stream)) != null)
                {
                    var reply = Answer(request);
                    stream.Write(reply, 0, reply.Length);
                }
            }
            catch (IOException)
            {
                // The client went away or the stand-in stopped.
            }
            catch (InvalidOperationException)
            {
                // The stand-in stopped, before or while the client was served.
            }
            finally
            {
                lock (_clients)
                {
                    _clients.Remove(client);
                }
                client.Close();
            }
        }

        private void ServeDatagrams()
        {
            while (true)
            {
                var sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] datagram;
                try
                {
                    datagram = _udpClient.Receive(ref sender);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // An earlier reply could not be delivered; keep serving.
                    continue;
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    return;
                }

                // One datagram is one frame.
                var request = AdrFrame.Read(new MemoryStream(datagram));
                if (request == null)
                {
                    continue;
                }
                var reply = Answer(request);
                try
                {
                    _udpClient.Send(reply, reply.Length, sender);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    return;
                }
            }
        }

        private byte[] Answer(byte[] request)
        {
            var path = string.Join(".", AdrFrame.RequestPath(request));
            byte kind;
            byte[] body = null;
            if (request[1] == AdrFrame.Set)
            {
                _objects[path] = AdrFrame.RequestData(request);
                kind = AdrFrame.Accepted;
            }
            else if (request[1] == AdrFrame.Get && _objects.TryGetValue(path, out body))
            {
                kind = AdrFrame.Data;
            }
            else
            {
                body = null;
                kind = AdrFrame.Negack;
            }
            Console.WriteLine($"{(char)request[1]} {path} -> {(char)kind}");
            return AdrFrame.Build(kind, request[2], 0, body);
        }
    }
}
