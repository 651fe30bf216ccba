namespace Janus.Comms
{
    /// <summary>
    /// Defines the event handler type for the CommsInterface::onReceivedFromNetwork event.
    /// </summary>
    delegate void ReceivedFromNetworkEventHandler(byte[] data);
}
