using Crestron.SimplSharp.CrestronSockets;

namespace Janus.Comms
{
    /// <summary>
    /// Interface definition for a Full Socket Client
    /// </summary>
    interface SocketClient : CommsInterface
    {
        /// <summary>
        /// Gets the port number of the socket.
        /// </summary>
        int Port { get; }

        /// <summary>
        /// Gets the IP Address of the remote device we are connected to
        /// </summary>
        string RemoteAddress { get; }

        /// <summary>
        /// Gets the IP Address of the local endpoint.
        /// </summary>
        string LocalAddress { get; }

        /// <summary>
        /// Output event delegate, Event emits the status of the socket when it changes.
        /// </summary>
        event Socket.J_SocketStatusChangeEventHandler SocketStatusChange;
        /// <summary>
        /// Output event delegate, Event emits the incoming data byte[] when it arrives.
        /// </summary>
        event Socket.J_SocketRXEventHandler DataRX;
        /// <summary>
        /// Outout event delegate, Event emits the out going byte[] when it is transmitted.
        /// </summary>
        event Socket.J_SocketTXEventHandler DataTX;

        /// <summary>
        /// Method to ASynchronously send data using the current connection.
        /// </summary>
        void SendDataASync(byte[] theData);
        /// <summary>
        /// Connect to remote host/server and port using the supplied buffer size.
        /// </summary>
        /// <param name="host">the host to connect to. DNS or IPv4</param>
        /// <param name="port">The port to connect to</param>
        /// <param name="bufferSize">The size of the buffer to use(limits the amount of date that can be received at a time)</param>
        void ConnectTo(string host, int port, int bufferSize);
        /// <summary>
        /// Connect to remote host/server and port using the supplied buffer size of DEFAULT_BUFFERSIZE
        /// </summary>
        /// <param name="host">the host to connect to. DNS or IPv4</param>
        /// <param name="port">The port to connect to</param>
        void ConnectTo(string host, int port);
    }
}
