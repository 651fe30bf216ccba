namespace Janus.Comms
{
    /// <summary>
    /// Some devices use a HTTP or websocket protocol to communicate which requires we send an object to the CommsStack
    /// to allow it pass the information correctly. This dervriving interface for the normal CommsInterface provides the
    /// functionality to send an object to the CommsStack
    /// </summary>
    interface ExtendedCommsInterface : CommsInterface
    {
        /// <summary>
        /// Send an object instance to the comms stack instead of a string
        /// </summary>
        void SendData(object msg);
    }
}
