using System;
using System.Linq;
using Crestron.SimplSharp;                          			// For Basic SIMPL# Classes
using Crestron.SimplSharp.CrestronSockets;


namespace Janus.Comms
{

    /// <summary>
    /// Wraps a SecureTCPClient, created lazily on the first connect and reused for later connects
    /// until the link ends; every status, RX and TX change is raised both through the base Socket
    /// events and through the CommsInterface events.
    /// </summary>
    class SSLSocketClient : Socket, SocketClient
    {
        Janus.Debug.Printer myDebugger;

        public string DebugSystem
        {
            get { return myDebugger.Name; }
        }

        /// <summary>
        /// Output event delegate, Used to signal when the socket connects/disconnects
        /// </summary>
        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        /// <summary>
        /// Output event delegate, Event emits the string data parsed from the incoming data byte array.
        /// </summary>
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        private SecureTCPClient _client;
        private String _host;
        private Int32 _port;
        private Int32 _bufferSize;

        public SSLSocketClient()
            : base()
        {
            myDebugger = Janus.Debug.Manager.CreatePrinter(this);
        }

        /// <summary>
        /// Store the connection settings used when connecting to the remote service/server.
        /// </summary>
        /// <param name="host">The host name to connect to, can be a DNS name or IP.</param>
        /// <param name="port">The port number to connect to.</param>
        /// <param name="bufferSize">Size of the buffer in bytes. This will be the maximum length sent or received by this comms stack.</param>        
        public void Initialise(String host, Int32 port, Int32 bufferSize)
        {
            _host       = host;
            _port       = port;
            _bufferSize = bufferSize;
        }

        /// <summary>
        /// Returns the current state of the socket
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (null == _client)
                    return false;

                return (SocketStatus.SOCKET_STATUS_CONNECTED == _client.ClientStatus);
            }
        }

        /// <summary>
        /// Gets the port number of the socket.
        /// </summary>
        public Int32 Port
        {
            get
            {
                if (null == _client)
                    return 0;

                return _client.PortNumber;
            }
        }

        /// <summary>
        /// Gets the host we are trying to connect to
        /// </summary>
        public String RemoteAddress
        {
            get
            {
                if (null == _client)
                    return "0.0.0.0";

                return _client.AddressClientConnectedTo;
            }
        }

        /// <summary>
        /// The local address of the socket
        /// </summary>
        public String LocalAddress
        {
            get
            {
                // Fixed placeholder value; it is not read from the socket.
                return "1.2.3.4";
            }
        }

        /// <summary>
        /// Attempt to connect using the _host and _port values
        /// </summary>
        public void Connect()
        {
            // The settings come from Initialise, which must be called first; once a client exists,
            // the stored settings are ignored and the existing client reconnects to its original
            // host and port.
            if (_client == null)
                ConnectTo(_host, _port, _bufferSize);
            else
                _client.ConnectToServerAsync(delegate { });
        }


        public override void ConnectTo(string host, Int32 port, Int32 bufferSize)
        {
            myDebugger.PrintLine("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");

            // Host, port and buffer size only take effect when a client is created, first or after
            // the last one ended; while a client exists, calls reconnect it and ignore them.
            if (_client == null)
            {
                _client = new SecureTCPClient(host, port, bufferSize);

                // Subscribes exactly once, when the client is created, so reconnecting never adds
                // a second status handler.
                _client.SocketStatusChange += new SecureTCPClientSocketStatusChangeEventHandler(_onCrestronSocketChange);

                _client.ConnectToServerAsync(delegate { });
            }
            else
            {
                _client.ConnectToServerAsync(delegate { });
            }
        }

        public override void ConnectTo(string host, Int32 port)
        {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }

        public override void Disconnect()
        {
            myDebugger.PrintLine("Disconnecting: " + this.RemoteAddress + ":" + this.Port);

            // Whether we have failed to connect to the server or have closed the connection, 
            // the connection is dead. Disconnect it, if a connect was ever tried.
            if (null != _client)
                _client.DisconnectFromServer();

            // Raises DISCONNECTED and false straight away rather than waiting for the socket
            // status callback, so listeners may be told about the disconnect twice.
            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);

            if (null != onConnectionStatusChanged)
            {
                onConnectionStatusChanged(false);
            }
        }

        public override void SendData(byte[] theData)
        {
            SocketErrorCodes sendStatus;
            int noofbytes = 0;

            myDebugger.PrintLine("Attempting synchronous send of " + theData.Length + " bytes");

            //Send the data on the stream in a synchronous fashion (wait); no client means not connected
            sendStatus = null == _client ? SocketErrorCodes.SOCKET_NOT_CONNECTED : _client.SendData(theData, theData.Length);

            // On failure the TX event still fires, with a count of 0, so subscribers see every
            // send attempt.
            if (SocketErrorCodes.SOCKET_OK == sendStatus)
                noofbytes = theData.Length;
            else
                myDebugger.PrintLine("Synchronous send error {0}", sendStatus);

            myDebugger.PrintLine("Synchronous sent " + noofbytes + " bytes");

            Raise_TX(this, noofbytes);
        }

        public override void SendDataASync(byte[] theData)
        {
            bool ret = true;
            SocketErrorCodes sendStatus;

            myDebugger.PrintLine("Attempting asynchronous send of " + theData.Length + " bytes");

            //Send the data on the stream in an asynchronous fashion (no-wait), callback gets called when done sending
            sendStatus = null == _client ? SocketErrorCodes.SOCKET_NOT_CONNECTED : _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);

            //if operation won't start, create error event; a pending send has started
            if (SocketErrorCodes.SOCKET_OK != sendStatus && SocketErrorCodes.SOCKET_OPERATION_PENDING != sendStatus)
                ret = false;

            // When the send starts, TX is raised later from _onCrestronSocketSend; here it is
            // raised with 0 only if the send could not be started.
            if (!ret)
            {
                myDebugger.PrintLine("Asynchronous send failed");
                Raise_TX(this, 0);
            }
        }
         
        /// <summary>
        /// The SecureTCPClientSocketStatusChangeEventHandler delegate.
        /// </summary>
        /// <param name="myTCPClient">The myTCPClient parameter.</param>
        /// <param name="clientSocketStatus">The clientSocketStatus parameter.</param>
        private void _onCrestronSocketChange(SecureTCPClient myTCPClient, SocketStatus clientSocketStatus)
        {
            J_SocketStatus jstatus;
            bool isConnected = false;

            //Print the new socket status to the console.
            myDebugger.PrintLine("_onCrestronSocketChange() - " + clientSocketStatus);

            switch (clientSocketStatus)
            {
                case SocketStatus.SOCKET_STATUS_CONNECTING: jstatus = J_SocketStatus.CONNECTING; break;
                case SocketStatus.SOCKET_STATUS_CONNECTED:
                    jstatus     = J_SocketStatus.CONNECTED;
                    isConnected = true;
                    break;
                default:
                    // Any status other than connecting or connected disposes the client and drops
                    // the reference, so a later Connect or ConnectTo builds a new one.
                    jstatus = J_SocketStatus.DISCONNECTED; _client.Dispose(); _client = null;
                    break;
            }

            // Listeners are told of the new state before the receive loop starts, so they see
            // CONNECTED ahead of any received data.
            Raise_SocketStatusChange(this, jstatus);

            if (null != onConnectionStatusChanged)
            {
                onConnectionStatusChanged(isConnected);
            }

            //If the socket status is SOCKET_STATUS_CONNECTED (2) then data can be sent and received
            if (J_SocketStatus.CONNECTED == jstatus)
            {
                //Start an asynchronous receive operation, _onCrestronSocketRecieve is called when data is received on the socket (or on error)
                _client.ReceiveDataAsync(_onCrestronSocketRecieve);
            }

        }


        /// <summary>
        /// Describes function that receives the TCPClient client socket and number of bytes 
        /// received during receive operation.
        /// </summary>
        /// <param name="myTCPClient">The myTCPClient parameter.</param>
        /// <param name="numberOfBytesReceived">The numberOfBytesReceived parameter.</param>
        private void _onCrestronSocketRecieve(SecureTCPClient myTCPClient, int numberOfBytesReceived)
        {
            //If server has not disconnected
            if (numberOfBytesReceived > 0)
            {
                myDebugger.PrintLine("_onCrestronSocketRecieve() - " + numberOfBytesReceived);

                // Get the received data as a byte array
                byte[] rx = myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();

                // Listener exceptions are caught and logged so that the receive below is still
                // re-armed and one failing handler does not stop reception.
                try
                {
                    Raise_RX(this, rx);

                    if (null != onReceivedFromNetwork)
                    {
                        onReceivedFromNetwork(rx);
                    }
                }
                catch (Exception ex)
                {
                    myDebugger.PrintLine("Raise ex: " + ex.ToString());
                }

                //Start an asynchronous receive operation, _onCrestronSocketRecieve is called when data is received on the socket (or on error)
                myTCPClient.ReceiveDataAsync(_onCrestronSocketRecieve);
            }
        }

        /// <summary>
        /// The SecureTCPClientSendCallback delegate.
        /// </summary>
        /// <param name="myTCPClient">The myTCPClient parameter.</param>
        /// <param name="numberOfBytesSent">The numberOfBytesSent parameter.</param>
        private void _onCrestronSocketSend(SecureTCPClient myTCPClient, int numberOfBytesSent)
        {
            myDebugger.PrintLine("Asynchronous sent " + numberOfBytesSent + " bytes");

            Raise_TX(this, numberOfBytesSent);
        }

        /// <summary>
        /// Returns "Not Connected" whenever IsConnected is false, which includes before any connect
        /// attempt.
        /// </summary>
        public override string ToString()
        {
            if (IsConnected)
                return String.Concat(LocalAddress, " is connected to ", RemoteAddress, ":", Port);
            else
                return "Not Connected";
        }
    }
}
