// Replacement for the Crestron SimplSharp SDK (CrestronSockets: TCP, TLS and UDP): written from the
// callers in src/, handing the work on to TcpClient, SslStream and UdpClient.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronSockets
{
    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT,
        SOCKET_STATUS_WAITING,
        SOCKET_STATUS_CONNECTING,
        SOCKET_STATUS_CONNECTED,
        SOCKET_STATUS_CONNECT_FAILED,
        SOCKET_STATUS_BROKEN_REMOTELY,
        SOCKET_STATUS_BROKEN_LOCALLY
    }

    /// <summary>
    /// The stub has only three codes, and every failure it meets returns SOCKET_NOT_CONNECTED.
    /// Crestron's SDK has further codes for other causes.
    /// </summary>
    public enum SocketErrorCodes
    {
        SOCKET_OK,
        SOCKET_OPERATION_PENDING,
        SOCKET_NOT_CONNECTED
    }

    /// <summary>
    /// A client stream socket: connects, sends and receives in the background and reports its status.
    /// The same object connects again after a drop.
    /// </summary>
    public abstract class StreamClient
    {
        private readonly string _host;
        private readonly object _sendLock = new object();
        private TcpClient _tcp;
        private Stream _stream;
        private Task _sends = Task.CompletedTask;

        protected StreamClient(string host, int port, int bufferSize)
        {
            _host = host;
            PortNumber = port;
            IncomingDataBuffer = new byte[bufferSize];
            ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
        }

        public SocketStatus ClientStatus { get; private set; }
        public int PortNumber { get; private set; }
        public string AddressClientConnectedTo { get { return _host; } }
        public byte[] IncomingDataBuffer { get; private set; }

        protected abstract void OnStatusChange(SocketStatus status);

        /// <summary>The stream that data goes over once the TCP link is up.</summary>
        protected virtual Task<Stream> Open(NetworkStream tcp, string host)
        {
            return Task.FromResult<Stream>(tcp);
        }

        protected SocketErrorCodes Connect(Action done)
        {
            Task.Run(async () =>
            {
                Close();
                var tcp = new TcpClient();
                try
                {
                    await tcp.ConnectAsync(_host, PortNumber);
                    _stream = await Open(tcp.GetStream(), _host);
                    _tcp = tcp;
                }
                catch (Exception)
                {
                    tcp.Dispose();
                }
                SetStatus(_stream != null ? SocketStatus.SOCKET_STATUS_CONNECTED : SocketStatus.SOCKET_STATUS_CONNECT_FAILED);
                done();
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        private void SetStatus(SocketStatus status)
        {
            ClientStatus = status;
            OnStatusChange(status);
        }

        /// <summary>Closes the link without reporting it.</summary>
        protected void Close()
        {
            Stream stream = _stream;
            TcpClient tcp = _tcp;
            _stream = null;
            _tcp = null;
            if (stream != null) stream.Dispose();
            if (tcp != null) tcp.Dispose();
            if (ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
                ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
        }

        public SocketErrorCodes DisconnectFromServer()
        {
            bool wasConnected = ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
            Close();
            if (wasConnected)
                SetStatus(SocketStatus.SOCKET_STATUS_BROKEN_LOCALLY);
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            Stream stream = _stream;
            if (stream == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            try
            {
                lock (_sendLock)
                {
                    stream.Write(data, 0, length);
                }
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        /// <summary>
        /// Sends in the background, in the order called, and answers that the send is pending; done
        /// gets the bytes sent.
        /// </summary>
        protected SocketErrorCodes SendAsync(byte[] data, int length, Action<int> done)
        {
            if (_stream == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            lock (_sendLock)
            {
                _sends = _sends.ContinueWith(t => done(SocketErrorCodes.SOCKET_OK == SendData(data, length) ? length : 0));
            }
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        /// <summary>One read into IncomingDataBuffer, then done; 0 and a status change when the link ends.</summary>
        protected SocketErrorCodes ReceiveAsync(Action<int> done)
        {
            Stream stream = _stream;
            if (stream == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            Task.Run(async () =>
            {
                int count = 0;
                try
                {
                    count = await stream.ReadAsync(IncomingDataBuffer, 0, IncomingDataBuffer.Length);
                }
                catch (Exception)
                {
                }
                done(count);
                if (count <= 0 && stream == _stream)
                {
                    Close();
                    SetStatus(SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY);
                }
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }
    }

    public delegate void TCPClientConnectCallback(TCPClient client);
    public delegate void TCPClientSocketStatusChangeEventHandler(TCPClient client, SocketStatus status);
    public delegate void TCPClientReceiveCallback(TCPClient client, int bytesReceived);
    public delegate void TCPClientSendCallback(TCPClient client, int bytesSent);

    public class TCPClient : StreamClient
    {
        public TCPClient(string host, int port, int bufferSize) : base(host, port, bufferSize) { }

        public event TCPClientSocketStatusChangeEventHandler SocketStatusChange;

        protected override void OnStatusChange(SocketStatus status)
        {
            var handler = SocketStatusChange;
            if (handler != null) handler(this, status);
        }

        public SocketErrorCodes ConnectToServerAsync(TCPClientConnectCallback callback)
        {
            return Connect(() => callback(this));
        }

        public SocketErrorCodes SendDataAsync(byte[] data, int length, TCPClientSendCallback callback)
        {
            return SendAsync(data, length, n => callback(this, n));
        }

        public SocketErrorCodes ReceiveDataAsync(TCPClientReceiveCallback callback)
        {
            return ReceiveAsync(n => callback(this, n));
        }
    }

    public delegate void SecureTCPClientConnectCallback(SecureTCPClient client);
    public delegate void SecureTCPClientSocketStatusChangeEventHandler(SecureTCPClient client, SocketStatus status);
    public delegate void SecureTCPClientReceiveCallback(SecureTCPClient client, int bytesReceived);
    public delegate void SecureTCPClientSendCallback(SecureTCPClient client, int bytesSent);

    /// <summary>TLS over TCP: the server's certificate is checked for host as .NET checks it.</summary>
    public class SecureTCPClient : StreamClient
    {
        private bool _disposed;

        public SecureTCPClient(string host, int port, int bufferSize) : base(host, port, bufferSize) { }

        public event SecureTCPClientSocketStatusChangeEventHandler SocketStatusChange;

        protected override void OnStatusChange(SocketStatus status)
        {
            var handler = SocketStatusChange;
            if (handler != null) handler(this, status);
        }

        protected override async Task<Stream> Open(NetworkStream tcp, string host)
        {
            var ssl = new SslStream(tcp);
            await ssl.AuthenticateAsClientAsync(host);
            return ssl;
        }

        public SocketErrorCodes ConnectToServerAsync(SecureTCPClientConnectCallback callback)
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);
            return Connect(() => callback(this));
        }

        public SocketErrorCodes SendDataAsync(byte[] data, int length, SecureTCPClientSendCallback callback)
        {
            return SendAsync(data, length, n => callback(this, n));
        }

        public SocketErrorCodes ReceiveDataAsync(SecureTCPClientReceiveCallback callback)
        {
            return ReceiveAsync(n => callback(this, n));
        }

        /// <summary>Closes the link for good: a disposed client connects no more.</summary>
        public void Dispose()
        {
            _disposed = true;
            Close();
        }
    }

    public delegate void UDPServerReceiveDataCallback(UDPServer server, int bytesReceived);
    public delegate void UDPServerSendDataCallback(UDPServer server, int bytesSent);

    /// <summary>A UDP endpoint on port, sending to and accepting from one address (a multicast group is joined).</summary>
    public class UDPServer
    {
        private UdpClient _udp;

        public UDPServer(string addressToAcceptConnectionFrom, int port, int bufferSize)
        {
            AddressToAcceptConnectionFrom = addressToAcceptConnectionFrom;
            PortNumber = port;
            IncomingDataBuffer = new byte[bufferSize];
            IPAddressLastMessageReceivedFrom = "0.0.0.0";
        }

        public string AddressToAcceptConnectionFrom { get; private set; }
        public int PortNumber { get; private set; }
        public string IPAddressLastMessageReceivedFrom { get; private set; }
        public byte[] IncomingDataBuffer { get; private set; }

        public SocketStatus ServerStatus
        {
            get { return _udp != null ? SocketStatus.SOCKET_STATUS_CONNECTED : SocketStatus.SOCKET_STATUS_NO_CONNECT; }
        }

        private IPEndPoint Remote
        {
            get { return new IPEndPoint(IPAddress.Parse(AddressToAcceptConnectionFrom), PortNumber); }
        }

        public SocketErrorCodes EnableUDPServer()
        {
            var udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, PortNumber));
            IPAddress address = IPAddress.Parse(AddressToAcceptConnectionFrom);
            if ((address.GetAddressBytes()[0] & 0xF0) == 0xE0)
                udp.JoinMulticastGroup(address);
            _udp = udp;
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes DisableUDPServer()
        {
            UdpClient udp = _udp;
            _udp = null;
            if (udp != null) udp.Dispose();
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            try
            {
                _udp.Send(data, length, Remote);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        public SocketErrorCodes SendDataAsync(byte[] data, int length, UDPServerSendDataCallback callback)
        {
            Task.Run(() => callback(this, SendData(data, length) == SocketErrorCodes.SOCKET_OK ? length : 0));
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes ReceiveDataAsync(UDPServerReceiveDataCallback callback)
        {
            UdpClient udp = _udp;
            Task.Run(async () =>
            {
                int count = 0;
                try
                {
                    // Datagrams are taken from any sender, with no check against
                    // AddressToAcceptConnectionFrom. Crestron's UDPServer accepts data only from
                    // that address.
                    UdpReceiveResult received = await udp.ReceiveAsync();
                    count = Math.Min(received.Buffer.Length, IncomingDataBuffer.Length);
                    Array.Copy(received.Buffer, IncomingDataBuffer, count);
                    IPAddressLastMessageReceivedFrom = received.RemoteEndPoint.Address.ToString();
                }
                catch (Exception)
                {
                }
                callback(this, count);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }
    }
}
