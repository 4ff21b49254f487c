// Small working replacement of the outside HPStreams library. TcpStream is a stream over a TCP
// connection. The USB streams are plain stand-ins for a device's USB channels: each carries the
// device's HTTP over TCP to the loopback endpoint that the environment variable
// USBSTREAM_<PORT NAME> names ("address:port"), and throws an IOException when none is set.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Com.HP.App.HPToolkit.HPStreams
{
    public class TcpStream : Stream
    {
        /// <summary>
        /// Connect and read timeout, in milliseconds, when the caller gives none (-1).
        /// </summary>
        public const int DefaultTimeOut = 10000;

        private TcpClient _client;
        private NetworkStream _stream;

        /// <summary>
        /// Connects to address:port (IPv4 or IPv6); throws when it can't connect within timeOut.
        /// </summary>
        public TcpStream(string address, int port, int timeOut)
        {
            Connect(address, port, timeOut);
        }

        /// <summary>
        /// Connects to the endpoint set for a USB port name.
        /// </summary>
        protected TcpStream(string portName)
        {
            string setting = "USBSTREAM_" + portName.ToUpperInvariant();
            string endpoint = Environment.GetEnvironmentVariable(setting);
            if (endpoint == null)
            {
                throw new IOException(String.Format("No device on port {0}: {1} is not set", portName, setting));
            }
            int colon = endpoint.LastIndexOf(':');
            Connect(endpoint.Substring(0, colon), Int32.Parse(endpoint.Substring(colon + 1)), -1);
        }

        private void Connect(string address, int port, int timeOut)
        {
            if (timeOut <= 0)
            {
                timeOut = DefaultTimeOut;
            }
            IPAddress ip = IPAddress.Parse(address);
            _client = new TcpClient(ip.AddressFamily);
            IAsyncResult connecting = _client.BeginConnect(ip, port, null, null);
            if (!connecting.AsyncWaitHandle.WaitOne(timeOut))
            {
                _client.Close();
                throw new IOException(String.Format("No connection to {0}:{1} within {2} ms", address, port, timeOut));
            }
            _client.EndConnect(connecting);
            _client.ReceiveTimeout = timeOut;
            _client.SendTimeout = timeOut;
            _stream = _client.GetStream();
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _stream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            _stream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (_client != null))
            {
                _client.Close();
            }
            base.Dispose(disposing);
        }
    }

    public class CompositeStream : TcpStream
    {
        public CompositeStream(string portName)
            : base(portName)
        {
        }
    }

    public class CompositeStream64 : TcpStream
    {
        public CompositeStream64(string portName)
            : base(portName)
        {
        }
    }

    public class MarvelCompositeStream : TcpStream
    {
        public MarvelCompositeStream(string portName)
            : base(portName)
        {
        }
    }

    public class LegacyCompositeStream : TcpStream
    {
        public LegacyCompositeStream(string portName)
            : base(portName)
        {
        }
    }

    public class Dot4Stream : TcpStream
    {
        public Dot4Stream(string portName, int timeOut, string serviceName, bool exclusive)
            : base(portName)
        {
        }
    }

    /// <summary>
    /// Plain stand-in for the USB bulk/interrupt driver calls, which only the Windows interrupt
    /// poller uses: no bulk channel ever opens here.
    /// </summary>
    public class USBCompStreamsInterface
    {
        public static bool OpenBulk(string portName)
        {
            return false;
        }

        public static void WaitForInterruptEvent(IntPtr eventHandle)
        {
        }

        public static void CloseBulk()
        {
        }
    }
}
