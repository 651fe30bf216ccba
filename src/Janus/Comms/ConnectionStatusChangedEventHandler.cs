namespace Janus.Comms
{
    /// <summary>
    /// Defines the event handler type for the CommsInterface::onConnectionStatusChanged event.
    /// </summary>
    delegate void ConnectionStatusChangedEventHandler(bool isConnected);
}
