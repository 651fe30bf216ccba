/*
 * Defines the common shape of the socket transports: connect, disconnect, synchronous and
 * asynchronous send, plus three events for status, received bytes and sent byte counts. Each event
 * has its own Sync object, taken in add, remove and raise, with the unlock in a finally block.
 * Derived classes report activity only through the protected Raise methods, and handlers run while
 * that event's lock is held.
 */
using Janus.Utils;

namespace Janus.Comms
{
	abstract class Socket
	{
		/// <summary>
		/// Receives the socket that got data and an array holding only the bytes of that read.
		/// </summary>
		public delegate void J_SocketRXEventHandler(Socket j_Socket, byte[] theData);
		public delegate void J_SocketStatusChangeEventHandler(Socket j_Socket, J_SocketStatus status);
		/// <summary>
		/// numOfBytes is the count actually sent, and the derived transports pass 0 when a send
		/// fails.
		/// </summary>
		public delegate void J_SocketTXEventHandler(Socket j_Socket, int numOfBytes);

		public enum J_SocketStatus {
			DISCONNECTED,
			CONNECTING,
			CONNECTED,
		}

		/// <summary>
		/// The two-argument ConnectTo overloads of the derived transports use this size.
		/// </summary>
		public const int DEFAULT_BUFFERSIZE = 32000;


		#region Events

		Sync J_SocketStatusChangeEventHandler_Lock = new Sync();
		private event J_SocketStatusChangeEventHandler _SocketStatusChange;
		public event J_SocketStatusChangeEventHandler SocketStatusChange
		{
			add
			{
				try
				{
					J_SocketStatusChangeEventHandler_Lock.Lock();
					_SocketStatusChange += value;
				}
				finally
				{
					J_SocketStatusChangeEventHandler_Lock.Unlock();
				}
			}
			remove
			{
				try
				{
					J_SocketStatusChangeEventHandler_Lock.Lock();
					_SocketStatusChange -= value;
				}
				finally
				{
					J_SocketStatusChangeEventHandler_Lock.Unlock();
				}
			}
		}
		/// <summary>
		/// The null check and the call happen under the lock, so the handler list cannot change
		/// between them.
		/// </summary>
		protected void Raise_SocketStatusChange(Socket j_Socket, J_SocketStatus status) {
			try
			{
				J_SocketStatusChangeEventHandler_Lock.Lock();
				if (null != _SocketStatusChange)
				{
					_SocketStatusChange(j_Socket, status);
				}
			}
			finally
			{
				J_SocketStatusChangeEventHandler_Lock.Unlock();
			}
		}



		Sync J_SocketRXEventHandler_Lock = new Sync();
		private event J_SocketRXEventHandler _DataRX;
		public event J_SocketRXEventHandler DataRX
		{
			add
			{
				try
				{
					J_SocketRXEventHandler_Lock.Lock();
					_DataRX += value;
				}
				finally
				{
					J_SocketRXEventHandler_Lock.Unlock();
				}
			}
			remove
			{
				try
				{
					J_SocketRXEventHandler_Lock.Lock();
					_DataRX -= value;
				}
				finally
				{
					J_SocketRXEventHandler_Lock.Unlock();
				}
			}
		}
		/// <summary>
		/// Every handler is handed the same array.
		/// </summary>
		protected void Raise_RX(Socket j_Socket, byte[] theData) {
			try
			{
				J_SocketRXEventHandler_Lock.Lock();
				if (null != _DataRX)
				{
					_DataRX(j_Socket, theData);
				}
			}
			finally
			{
				J_SocketRXEventHandler_Lock.Unlock();
			}
		}



		Sync J_SocketTXEventHandler_Lock = new Sync();
		private event J_SocketTXEventHandler _DataTX;
		public event J_SocketTXEventHandler DataTX
		{
			add
			{
				try
				{
					J_SocketTXEventHandler_Lock.Lock();
					_DataTX += value;
				}
				finally
				{
					J_SocketTXEventHandler_Lock.Unlock();
				}
			}
			remove
			{
				try
				{
					J_SocketTXEventHandler_Lock.Lock();
					_DataTX -= value;
				}
				finally
				{
					J_SocketTXEventHandler_Lock.Unlock();
				}
			}
		}
		protected void Raise_TX(Socket j_Socket, int numOfBytes) {
			try
			{
				J_SocketTXEventHandler_Lock.Lock();
				if (null != _DataTX)
				{
					_DataTX(j_Socket, numOfBytes);
				}
			}
			finally
			{
				J_SocketTXEventHandler_Lock.Unlock();
			}
		}
		#endregion

		public abstract void ConnectTo(string host, int port, int bufferSize);
		public abstract void ConnectTo(string host, int port);
		public abstract void Disconnect();
		public abstract void SendData(byte[] theData);
		public abstract void SendDataASync(byte[] theData);
	}
}
