/*
 * Wraps a Crestron UDPServer as a Socket. ConnectTo replaces any existing server with a newly
 * enabled one, starts a receive loop and reports CONNECTED at once, without any status callback
 * from the server. Disconnect disables the server and reports DISCONNECTED. Received datagrams go
 * out through DataRX, and sends report their byte counts through DataTX, with 0 on failure.
 */
using System.Linq;

using Janus.Debug;

using Crestron.SimplSharp.CrestronSockets;

namespace Janus.Comms
{
	class UDP : Socket
	{
		private Printer myDebugger;

		public string DebugSystem
		{
			get { return myDebugger.Name; }
		}

		# region Variables
		private UDPServer _client;
		#endregion

		public UDP() : base() {
			myDebugger = Manager.CreatePrinter(this);
		}

		#region Properties
		public bool IsConnected {
			get {
				if (null != _client) 
				{
					return _client.ServerStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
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
					return _client.AddressToAcceptConnectionFrom;
				}
				return "0.0.0.0";
			}
		}

		public string LocalAddress {
			get {
				if(null != _client) {
					// Comes from the most recent datagram received, not from a local interface.
					return _client.IPAddressLastMessageReceivedFrom;
				}
				return "0.0.0.0";
			}
		}

		private void SetLocalEndPoint() {
		} 
		#endregion

		#region implemented abstract members of Socket

		public override void ConnectTo(string host, int port, int bufferSize) 
		{
			myDebugger.PrintLine("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
			// Each call builds a new UDPServer, and the old one is disabled first.
			if (null != _client)
				_client.DisableUDPServer();
			// The server takes host, port and bufferSize here, so calling ConnectTo again is the
			// only way to change them.
			_client = new UDPServer(host, port, bufferSize);
			_client.EnableUDPServer();
			_client.ReceiveDataAsync(_onCrestronSocketRecieve);
			// Raised as soon as the server is enabled; nothing here waits for or checks the
			// server's own status.
			Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
		}

		public override void ConnectTo(string host, int port) 
		{
			ConnectTo(host, port, DEFAULT_BUFFERSIZE);
		}

		/// <summary>
		/// Reports DISCONNECTED even if ConnectTo has never been called.
		/// </summary>
		public override void Disconnect() 
		{
			myDebugger.PrintLine("Disconnecting: " + this.RemoteAddress + ":" + this.Port);
			if (null != _client)
				_client.DisableUDPServer();
			Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
		}

		public override void SendData(byte[] theData) {
			int numSent = 0;
			// Follows the same rule as the TCP client: with no server, or with any error, DataTX
			// gets 0.
			SocketErrorCodes err = null == _client ? SocketErrorCodes.SOCKET_NOT_CONNECTED : _client.SendData(theData,theData.Length);
			if (SocketErrorCodes.SOCKET_OK == err)
			{
				numSent = theData.Length;
			}
			else
			{
				myDebugger.PrintLine("UDP Error: "+err);
			}

			myDebugger.PrintLine("Synchronous sent "+numSent+" bytes");
			Raise_TX(this, numSent);
		}
		public override void SendDataASync(byte[] theData) 
		{
			bool sent = true;
			myDebugger.PrintLine("Attempting asynchronous send of "+theData.Length+" bytes");
			SocketErrorCodes err = null == _client ? SocketErrorCodes.SOCKET_NOT_CONNECTED : _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
			// SOCKET_OPERATION_PENDING counts as success, since the byte count then arrives
			// through _onCrestronSocketSend.
			if (err != SocketErrorCodes.SOCKET_OK &&
				   err != SocketErrorCodes.SOCKET_OPERATION_PENDING)
			{
				sent=false;
				myDebugger.PrintLine("Asynchronous send failed "+err);
			}
			if (!sent)
			{
				myDebugger.PrintLine("Asynchronous send failed");
				Raise_TX(this, 0);
			}

		}
		#endregion

		#region Functions

		private void _onCrestronSocketRecieve(UDPServer myUDPClient, int numberOfBytesReceived) 
		{
			// A zero-byte read ends the loop until the next ConnectTo arms a new one.
			if (numberOfBytesReceived > 0) {
				byte[] rxData = myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();
				// Handler exceptions are not caught here, so the re-arm below runs only if every
				// DataRX handler returns normally.
				Raise_RX(this, rxData);
				myUDPClient.ReceiveDataAsync(_onCrestronSocketRecieve);
			}
		}

		private void _onCrestronSocketSend(UDPServer myUDPClient, int numberOfBytesSent) 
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
