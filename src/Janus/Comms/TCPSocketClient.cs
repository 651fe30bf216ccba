/*
 * Wraps a Crestron TCPClient as a Socket and also reports through its own connection-status and
 * received-data events. The client is created on the first connect and reused afterwards. Its
 * status callback maps Crestron states onto J_SocketStatus and, on each connect, starts a receive
 * loop that re-arms itself after every non-empty read. Received data and status changes go to both
 * the base-class events and the extra events, and every send reports its byte count through
 * DataTX.
 */
using System;
using System.Linq;
using System.Net.Sockets;

using Janus.Debug;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

namespace Janus.Comms
{
	class TCPSocketClient : Socket, SocketClient, CommsInterface 
	{
		private Printer myDebugger;

		ConnectionStatusChangedEventHandler _onConnectionStatusChanged;
		ReceivedFromNetworkEventHandler _onReceivedFromNetwork;

		public string DebugSystem
		{
			get { return myDebugger.Name; }
		}

		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged
		{
			add
			{
				_onConnectionStatusChanged += value;
			}
			remove
			{
				_onConnectionStatusChanged -= value;
			}
		}
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork
		{
			add
			{
				_onReceivedFromNetwork += value;
			}
			remove
			{
				_onReceivedFromNetwork -= value;
			}
		}

		# region Variables
		private TCPClient _client;
		/// <summary>
		/// Connect is the only reader of _host, _port and _bufferSize, so Initialise must run
		/// before Connect.
		/// </summary>
		private string _host;
		private int _port;
		private int _bufferSize;
		#endregion

		public TCPSocketClient() : base() {
			myDebugger = Manager.CreatePrinter(this);
		}

		public void Initialise (string host, int port, int bufferSize)
		{
			_host = host;
			_port = port;
			_bufferSize = bufferSize;
		}


		#region Properties
		public bool IsConnected {
			get {
				if (null != _client) 
				{
					return _client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
				}
				return false;
			}
		}

		public int Port {
			get {
				if (null != _client) {
					return _client.PortNumber;
				}
				return 0;
			}
		}

		public string RemoteAddress {
			get {
				if (null != _client) {
					return _client.AddressClientConnectedTo;
				}
				return "0.0.0.0";
			}
		}

		
		public string LocalAddress {
			get {
				return "1.2.3.4";
			}
		}
		#endregion

		#region implemented abstract members of Socket
		/// <summary>
		/// Connection results arrive through the client's SocketStatusChange, so the connect
		/// callback has nothing to do, and one static instance serves every object.
		/// </summary>
		private static TCPClientConnectCallback doNothingCallback = new TCPClientConnectCallback((TCPClient t) => { });

		public void Connect() 
		{
			
			// With no client yet, this builds one from the values given to Initialise; otherwise
			// it just reconnects the existing client.
			if (_client == null)
				ConnectTo(_host, _port, _bufferSize);
			else
				_client.ConnectToServerAsync(doNothingCallback); 
		}

		public override void ConnectTo(string host, int port, int bufferSize) 
		{
			myDebugger.PrintLine("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
			if (_client == null)
			{
				_client = new TCPClient(host, port, bufferSize);
				_client.SocketStatusChange += _onCrestronSocketChange;
				_client.ConnectToServerAsync(doNothingCallback);
			}
			else
			{
				// host, port and bufferSize are ignored on this path, and the existing client
				// reconnects to the endpoint it was built with.
				_client.ConnectToServerAsync(doNothingCallback); 
			}
		}

		public override void ConnectTo(string host, int port) 
		{
			ConnectTo(host, port, DEFAULT_BUFFERSIZE);
		}

		/// <summary>
		/// Listeners get DISCONNECTED even if the socket was already down, or never connected.
		/// </summary>
		public override void Disconnect() 
		{
			myDebugger.PrintLine("Disconnecting: " + this.RemoteAddress + ":" + this.Port);
			if (null != _client)
				_client.DisconnectFromServer();
			Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
			if (_onConnectionStatusChanged != null)
			{
				_onConnectionStatusChanged(false);
			}
		}

		public override void SendData(byte[] theData) {
			int numSent = 0;
			myDebugger.PrintLine("Attempting synchronous send of "+theData.Length+" bytes");
			// With no client the error is SOCKET_NOT_CONNECTED, and any result other than
			// SOCKET_OK leaves DataTX reporting 0 bytes.
			SocketErrorCodes err = null == _client ? SocketErrorCodes.SOCKET_NOT_CONNECTED : _client.SendData(theData,theData.Length);
			if (SocketErrorCodes.SOCKET_OK == err)
			{
				numSent = theData.Length;
			}
			myDebugger.PrintLine("Synchronous sent "+numSent+" bytes");
			Raise_TX(this, numSent);
		}
		public override void SendDataASync(byte[] theData) 
		{
			bool sent = true;
			myDebugger.PrintLine("Attempting asynchronous send of "+theData.Length+" bytes");
			SocketErrorCodes err = null == _client ? SocketErrorCodes.SOCKET_NOT_CONNECTED : _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
			// As in UDP, SOCKET_OPERATION_PENDING counts as success, since the byte count arrives
			// later through _onCrestronSocketSend.
			if (SocketErrorCodes.SOCKET_OK != err && SocketErrorCodes.SOCKET_OPERATION_PENDING != err)
				sent=false;
			if (!sent)
			{
				myDebugger.PrintLine("Asynchronous send failed");
				// On failure DataTX gets 0 at once; on success the real count arrives later from
				// _onCrestronSocketSend.
				Raise_TX(this, 0);
			}

		}
		#endregion

		#region Functions

		private void _onCrestronSocketChange(TCPClient myTCPClient, SocketStatus clientSocketStatus) 
		{
			J_SocketStatus status;
			bool isConnected = false;
			myDebugger.PrintLine("_onCrestronSocketChange() - " + clientSocketStatus);
			// CONNECTED maps to CONNECTED, WAITING to CONNECTING, and every other Crestron status
			// to DISCONNECTED; the bool event gets true only for CONNECTED, so WAITING reports
			// false.
			switch(clientSocketStatus) 
			{
				case SocketStatus.SOCKET_STATUS_CONNECTED:
					status = J_SocketStatus.CONNECTED;
					isConnected = true;
					break;
				case SocketStatus.SOCKET_STATUS_WAITING:
					status = J_SocketStatus.CONNECTING;
					break;
				default:
					status = J_SocketStatus.DISCONNECTED;
					break;
			}

			Raise_SocketStatusChange(this, status);

			if (_onConnectionStatusChanged != null)
			{
				_onConnectionStatusChanged(isConnected);
			}

			// Each change to CONNECTED, including one after a reconnect, starts a fresh receive
			// loop.
			if (J_SocketStatus.CONNECTED == status) {
				_client.ReceiveDataAsync(_onCrestronSocketRecieve);
			}
		}

		private void _onCrestronSocketRecieve(TCPClient myTCPClient, int numberOfBytesReceived) 
		{
			// A zero-byte read ends the loop, and nothing is re-armed until the next CONNECTED
			// status.
			if (numberOfBytesReceived > 0) {
				myDebugger.PrintLine("_onCrestronSocketRecieve() - " + numberOfBytesReceived);
				// Copies only this read's bytes into a new array, e.g. a 5-byte read gives a
				// 5-byte array however large the buffer is.
				byte[] rxData = myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();
				// Handler exceptions are logged and swallowed, so the receive below is still
				// re-armed.
				try
				{ 
					Raise_RX(this, rxData);
					if (_onReceivedFromNetwork != null)
						_onReceivedFromNetwork(rxData);

				}
				catch (Exception e)
				{
					myDebugger.PrintLine("Raise ex: "+e);
				}

				myTCPClient.ReceiveDataAsync(_onCrestronSocketRecieve);
			}
		}

		private void _onCrestronSocketSend(TCPClient myTCPClient, int numberOfBytesSent) 
		{
			myDebugger.PrintLine("Asynchronous sent "+numberOfBytesSent+" bytes");
			Raise_TX(this, numberOfBytesSent);
		}
		#endregion

		public override string ToString() {
			if (IsConnected) {
				return LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
			} else {
				return "Not Connected";
			}
		}
	}
}
