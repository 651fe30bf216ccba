/*
 * Base for discovery of devices of any type T. Subclasses implement StartDiscovery and
 * StopDiscovery and pass each device they find to RaiseDiscovery, which forwards it to
 * DeviceDiscovered subscribers. A Sync lock serializes subscription changes, while raising reads
 * the handler list once without taking that lock.
 */
using System.Net.NetworkInformation;

using Janus.Utils;
using Janus.Comms;
using Janus.Debug;

namespace Janus.Discovery
{
	abstract class Discoverer<T> 
	{
		#region Protected Variables

		protected Printer myDebugger;

		#endregion

		#region Public Delegates
		public delegate void DiscoveredEventHandler(Discoverer<T> discoverer, T theDevice);
		#endregion

		#region Private Variables

		Sync DiscoveredEventHandlerLock = new Sync();
		private event DiscoveredEventHandler _DeviceDiscovered;
		public event DiscoveredEventHandler DeviceDiscovered
		{
			add
			{
				try
				{
					DiscoveredEventHandlerLock.Lock();
					_DeviceDiscovered += value;
				}
				finally
				{
					DiscoveredEventHandlerLock.Unlock();
				}
			}
			remove
			{
				try
				{
					DiscoveredEventHandlerLock.Lock();
					_DeviceDiscovered -= value;
				}
				finally
				{
					DiscoveredEventHandlerLock.Unlock();
				}
			}
		}

		#endregion

		#region Constructor
		public Discoverer() 
		{
			myDebugger = Manager.CreatePrinter(this);
		}
		#endregion

		#region Functions

		/// <summary>
		/// With no subscribers the found device is dropped, since nothing here stores it.
		/// </summary>
		protected void RaiseDiscovery(T found) {
			myDebugger.PrintLine("RaiseDiscovery");
			// Read once, so a handler list emptied meanwhile can't turn null between check and call.
			DiscoveredEventHandler handler = _DeviceDiscovered;
			if (null != handler) {
				myDebugger.PrintLine("RaiseDiscovery1");
				
				handler(this, found);
			}
		}

		#endregion

		#region Abstract Functions
		public abstract void StartDiscovery();
		public abstract void StopDiscovery();
		#endregion
	}
}
