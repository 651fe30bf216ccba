using System;
using System.Collections.Generic;
using System.Linq;

namespace Janus.Comms
{
    /// <summary>
    /// Interface Type for Simplified Communications Stack
    /// </summary>
    interface CommsInterface
    {
        /// <summary>
        /// Initiate a connection to the server
        /// </summary>
        void Connect();

        /// <summary>
        /// Command the system to disconnect from the server
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Current state of the connection;
        /// True  - The system is connected
        /// False - The system is not connected
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Method to send Data to the connected service.
        /// </summary>
        void SendData(byte[] data);

        /// <summary>
        /// Event Emitted when the state of the connection changes
        /// </summary>
        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

        /// <summary>
        /// Event Emitted when data is received from the network
        /// </summary>
        event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
    }
}
