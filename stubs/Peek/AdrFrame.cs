// Stand-in for the ADR transport of the Peek libraries: the frame format shared by the requests
// and the device stand-in.
using System.Collections.Generic;
using System.IO;

namespace Peek.Devices.DataCollection.ADR
{
    /// <summary>
    /// A frame is a 6-byte header and a body: 0x02, kind, sequence number, body length (2 bytes
    /// big-endian), number of path levels (0 in replies). A request body holds each path level as
    /// 2 bytes big-endian, then the data of a set.
    /// </summary>
    public static class AdrFrame
    {
        public const byte Start = 0x02;
        public const int HeaderLength = 6;
        public const byte Get = (byte)'G';
        public const byte Set = (byte)'S';
        public const byte Data = (byte)'D';
        public const byte Accepted = (byte)'A';
        public const byte Negack = (byte)'N';

        public static byte[] Build(byte kind, byte sequence, byte levels, byte[] body)
        {
            body = body ?? new byte[0];
            var frame = new byte[HeaderLength + body.Length];
            frame[0] = Start;
            frame[1] = kind;
            frame[2] = sequence;
            frame[3] = (byte)(body.Length >> 8);
            frame[4] = (byte)body.Length;
            frame[5] = levels;
            body.CopyTo(frame, HeaderLength);
            return frame;
        }

        public static byte[] BuildRequest(byte kind, byte sequence, IList<int> path, byte[] data)
        {
            data = data ?? new byte[0];
            var body = new byte[path.Count * 2 + data.Length];
            for (var level = 0; level < path.Count; level++)
            {
                body[level * 2] = (byte)(path[level] >> 8);
                body[level * 2 + 1] = (byte)path[level];
            }
            data.CopyTo(body, path.Count * 2);
            return Build(kind, sequence, (byte)path.Count, body);
        }

        /// <summary>
        /// Reads one whole frame, skipping bytes until a start byte; null at the end of the stream.
        /// </summary>
        public static byte[] Read(Stream stream)
        {
            int start;
            do
            {
                start = stream.ReadByte();
                if (start < 0)
                {
                    return null;
                }
            }
            while (start != Start);

            var header = new byte[HeaderLength];
            header[0] = Start;
            if (!ReadExactly(stream, header, 1, HeaderLength - 1))
            {
                return null;
            }
            var frame = new byte[HeaderLength + ((header[3] << 8) | header[4])];
            header.CopyTo(frame, 0);
            return ReadExactly(stream, frame, HeaderLength, frame.Length - HeaderLength) ? frame : null;
        }

        public static byte[] Body(byte[] frame)
        {
            var body = new byte[frame.Length - HeaderLength];
            System.Array.Copy(frame, HeaderLength, body, 0, body.Length);
            return body;
        }

        public static int[] RequestPath(byte[] frame)
        {
            var path = new int[frame[5]];
            for (var level = 0; level < path.Length; level++)
            {
                path[level] = (frame[HeaderLength + level * 2] << 8) | frame[HeaderLength + level * 2 + 1];
            }
            return path;
        }

        public static byte[] RequestData(byte[] frame)
        {
            var offset = HeaderLength + frame[5] * 2;
            var data = new byte[frame.Length - offset];
            System.Array.Copy(frame, offset, data, 0, data.Length);
            return data;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var read = stream.Read(buffer, offset, count);
                if (read <= 0)
                {
                    return false;
                }
                offset += read;
                count -= read;
            }
            return true;
        }
    }
}
