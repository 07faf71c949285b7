// Stand-in for the ADR transport of the Peek libraries: object ids, sender, listener and the
// get and set tasks that exchange frames (see AdrFrame) with a unit over a stream.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Peek.Common;
using Peek.Devices.DataCollection.Common;

namespace Peek.Devices.DataCollection.ADR
{
    /// <summary>
    /// One level of an object path, or the byte array that ends it.
    /// </summary>
    public abstract class AdrObject
    {
        internal abstract AdrObject Inner { get; }

        internal abstract int Id { get; }
    }

    /// <summary>
    /// A path level: the id (an enumeration value or a number) and the level inside it.
    /// </summary>
    public class AdrObjectId<T> : AdrObject
    {
        private readonly int _id;
        private readonly AdrObject _inner;

        public AdrObjectId(T id, AdrObject inner)
        {
            _id = Convert.ToInt32(id);
            _inner = inner;
        }

        internal override AdrObject Inner => _inner;

        internal override int Id => _id;
    }

    /// <summary>
    /// The data of an object: filled by a get, sent by a set.
    /// </summary>
    public class AdrByteArray : AdrObject
    {
        public byte[] Data { get; set; }

        internal override AdrObject Inner => null;

        internal override int Id => 0;
    }

    /// <summary>
    /// Writes request frames to the output stream.
    /// </summary>
    public class AdrSend
    {
        public Stream OutputStream { get; set; }

        internal void Send(byte[] frame)
        {
            var stream = OutputStream;
            lock (stream)
            {
                stream.Write(frame, 0, frame.Length);
                stream.Flush();
            }
        }
    }

    /// <summary>
    /// Announces the replies read from the input stream: a data reply as the whole frame, and a
    /// negative acknowledge.
    /// </summary>
    public class AdrListener
    {
        public AdrListener(Stream input)
        {
            InputData = input;
        }

        public Stream InputData { get; set; }

        public event EventHandler<EventArgs<byte[]>> OnSetupObjectData;

        public event EventHandler<CommunicationEventArgs> OnNegack;

        internal void RaiseSetupObjectData(byte[] frame)
        {
            OnSetupObjectData?.Invoke(this, new EventArgs<byte[]>(frame));
        }

        internal void RaiseNegack(byte[] frame)
        {
            OnNegack?.Invoke(this, new CommunicationEventArgs(frame));
        }
    }

    /// <summary>
    /// The state of a task after its last execution.
    /// </summary>
    public class TaskInfo
    {
        public TaskStatus Status { get; internal set; }
    }

    /// <summary>
    /// Gets an object from the unit; its AdrByteArray receives the reply's body.
    /// </summary>
    public class AdrGetObjectTask : AdrObjectTask
    {
        public AdrGetObjectTask(AdrListener listener, AdrSend sender) : base(listener, sender, Direction.Read)
        {
        }
    }

    /// <summary>
    /// Sets an object on the unit to its AdrByteArray's data.
    /// </summary>
    public class AdrSetObjectTask : AdrObjectTask
    {
        public AdrSetObjectTask(AdrListener listener, AdrSend sender) : base(listener, sender, Direction.Write)
        {
        }
    }

    /// <summary>
    /// One request and its reply. Exchanges on one stream take turns, and a reply is matched to
    /// its request by the sequence number, so a late reply to an earlier request is dropped.
    /// </summary>
    public abstract class AdrObjectTask
    {
        private readonly AdrListener _listener;
        private readonly AdrSend _sender;
        private readonly Direction _direction;

        protected AdrObjectTask(AdrListener listener, AdrSend sender, Direction direction)
        {
            _listener = listener;
            _sender = sender;
            _direction = direction;
        }

        public AdrObject Setting { get; set; }

        /// <summary>
        /// Seconds to wait for each reply.
        /// </summary>
        public int MessageTimeout { get; set; } = 2;

        /// <summary>
        /// Further tries after a try that got no reply.
        /// </summary>
        public int MessageRetries { get; set; }

        public CancellationTokenSource CancellationTokenSource { get; set; }

        public TaskInfo Info { get; } = new TaskInfo();

        /// <summary>
        /// Runs the exchange up to count times, until the unit answers.
        /// </summary>
        public void Execute(int count)
        {
            for (var run = 0; run < count; run++)
            {
                Execute(_direction);
                if (Info.Status == TaskStatus.Success || Info.Status == TaskStatus.NegativeAcknowledge)
                {
                    return;
                }
            }
        }

        public void Execute(Direction direction)
        {
            var path = new List<int>();
            var node = Setting;
            while (node != null && !(node is AdrByteArray))
            {
                path.Add(node.Id);
                node = node.Inner;
            }
            var data = node as AdrByteArray;
            var input = _listener?.InputData;
            if (input == null || _sender?.OutputStream == null)
            {
                Info.Status = TaskStatus.Failed;
                return;
            }

            var link = AdrLink.For(input);
            lock (link)
            {
                Info.Status = Exchange(link, direction, path, data);
            }
        }

        private TaskStatus Exchange(AdrLink link, Direction direction, List<int> path, AdrByteArray data)
        {
            var token = CancellationTokenSource?.Token ?? CancellationToken.None;
            for (var attempt = 0; attempt <= MessageRetries; attempt++)
            {
                if (token.IsCancellationRequested)
                {
                    return TaskStatus.Cancelled;
                }
                link.DiscardPending();
                var sequence = link.NextSequence();
                var kind = direction == Direction.Read ? AdrFrame.Get : AdrFrame.Set;
                try
                {
                    _sender.Send(AdrFrame.BuildRequest(kind, sequence, path, direction == Direction.Write ? data?.Data : null));
                }
                catch (Exception)
                {
                    return TaskStatus.Failed;
                }

                var deadline = DateTime.UtcNow.AddSeconds(MessageTimeout);
                while (true)
                {
                    var remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    byte[] frame;
                    try
                    {
                        if (remaining <= 0 || !link.Frames.TryTake(out frame, remaining, token))
                        {
                            if (link.Frames.IsCompleted)
                            {
                                return TaskStatus.Failed;
                            }
                            break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return TaskStatus.Cancelled;
                    }

                    if (frame[2] != sequence)
                    {
                        continue;
                    }
                    switch (frame[1])
                    {
                        case AdrFrame.Data:
                            if (data != null)
                            {
                                data.Data = AdrFrame.Body(frame);
                            }
                            Info.Status = TaskStatus.Success;
                            _listener.RaiseSetupObjectData(frame);
                            return TaskStatus.Success;
                        case AdrFrame.Accepted:
                            return TaskStatus.Success;
                        case AdrFrame.Negack:
                            Info.Status = TaskStatus.NegativeAcknowledge;
                            _listener.RaiseNegack(frame);
                            return TaskStatus.NegativeAcknowledge;
                    }
                }
            }
            return TaskStatus.Timeout;
        }
    }

    /// <summary>
    /// The frames read from one input stream by a background reader, shared by every listener on
    /// that stream. The reader ends when the stream is closed.
    /// </summary>
    internal sealed class AdrLink
    {
        private static readonly ConditionalWeakTable<Stream, AdrLink> Links = new ConditionalWeakTable<Stream, AdrLink>();
        private readonly Stream _input;
        private byte _sequence;

        private AdrLink(Stream input)
        {
            _input = input;
            new Thread(ReadFrames) { IsBackground = true, Name = "ADR reader" }.Start();
        }

        internal BlockingCollection<byte[]> Frames { get; } = new BlockingCollection<byte[]>();

        internal static AdrLink For(Stream input)
        {
            return Links.GetValue(input, stream => new AdrLink(stream));
        }

        internal byte NextSequence()
        {
            return ++_sequence;
        }

        internal void DiscardPending()
        {
            while (Frames.TryTake(out _))
            {
            }
        }

        private void ReadFrames()
        {
            try
            {
                while (true)
                {
                    byte[] frame;
                    try
                    {
                        frame = AdrFrame.Read(_input);
                    }
                    catch (Exception ex) when (IsTimeout(ex))
                    {
                        continue;
                    }
                    if (frame == null)
                    {
                        return;
                    }
                    Frames.Add(frame);
                }
            }
            catch (Exception)
            {
                // The stream was closed or broken: the link ends.
            }
            finally
            {
                Frames.CompleteAdding();
            }
        }

        private static bool IsTimeout(Exception ex)
        {
            return ex is TimeoutException ||
                   (ex is IOException && ex.InnerException is SocketException socket && socket.SocketErrorCode == SocketError.TimedOut);
        }
    }
}
