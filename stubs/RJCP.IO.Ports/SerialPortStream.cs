// Stand-in for RJCP.IO.Ports.SerialPortStream: a serial port as a stream, handing on to
// System.IO.Ports.SerialPort.
using System;
using System.IO;

namespace RJCP.IO.Ports
{
    public enum Parity
    {
        None,
        Odd,
        Even,
        Mark,
        Space
    }

    public enum StopBits
    {
        One,
        One5,
        Two
    }

    /// <summary>
    /// A serial port opened with OpenDirect; reads and writes go to the port's base stream.
    /// </summary>
    public class SerialPortStream : Stream
    {
        private readonly System.IO.Ports.SerialPort _port;

        public SerialPortStream(string port, int baud, int dataBits, Parity parity, StopBits stopbits)
        {
            _port = new System.IO.Ports.SerialPort(port, baud, ToPorts(parity), dataBits, ToPorts(stopbits));
        }

        public bool IsOpen => _port.IsOpen;

        /// <summary>
        /// Opens the port; throws as SerialPort.Open does when the port cannot be opened.
        /// </summary>
        public void OpenDirect()
        {
            _port.Open();
        }

        public override bool CanRead => _port.IsOpen;

        public override bool CanWrite => _port.IsOpen;

        public override bool CanSeek => false;

        public override bool CanTimeout => true;

        public override int ReadTimeout
        {
            get => _port.ReadTimeout;
            set => _port.ReadTimeout = value;
        }

        public override int WriteTimeout
        {
            get => _port.WriteTimeout;
            set => _port.WriteTimeout = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _port.BaseStream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _port.BaseStream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            if (_port.IsOpen)
            {
                _port.BaseStream.Flush();
            }
        }

        /// <summary>
        /// Close and Dispose both end here and close the port.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _port.Dispose();
            }
            base.Dispose(disposing);
        }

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

        private static System.IO.Ports.Parity ToPorts(Parity parity)
        {
            switch (parity)
            {
                case Parity.Odd: return System.IO.Ports.Parity.Odd;
                case Parity.Even: return System.IO.Ports.Parity.Even;
                case Parity.Mark: return System.IO.Ports.Parity.Mark;
                case Parity.Space: return System.IO.Ports.Parity.Space;
                default: return System.IO.Ports.Parity.None;
            }
        }

        private static System.IO.Ports.StopBits ToPorts(StopBits stopBits)
        {
            switch (stopBits)
            {
                case StopBits.One5: return System.IO.Ports.StopBits.OnePointFive;
                case StopBits.Two: return System.IO.Ports.StopBits.Two;
                default: return System.IO.Ports.StopBits.One;
            }
        }
    }
}
