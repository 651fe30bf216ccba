namespace Janus.StandardTypes
{
    /// <summary>
    /// Connection states as the MessageHandler reports them.
    /// </summary>
    enum ConnectStates
    {
        CONNECTED = Janus.MessageHandler.MessageHandler.CONNECTED
    }
}
