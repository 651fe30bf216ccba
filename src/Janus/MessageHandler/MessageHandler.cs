/*
 * Runs one request at a time over a CommsInterface. Callers queue MessageItems by priority. Once
 * the link reaches OPERATIONAL, the head item is sent and held as the current message until a
 * subclass's OnHandleInput reports a complete reply, and then the next item goes out. A queue
 * timer resends or gives up on unanswered messages. A drop puts the messages of the unfinished
 * block back on the queue, and a deferred timer reconnects while comms stay open. Subclasses plug
 * in through the virtual On* hooks for parsing, heartbeats, polling and reconnect policy. The
 * queue list is guarded by _messagesLock, while the timers and other fields are used without it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using Janus.Comms;
using Janus.Timer;
using Janus.Debug;
using Janus.Utils;
using Boolean = System.Boolean;

namespace Janus.MessageHandler
{
    internal class MessageHandler
    {
        /// <summary>
        /// Only OPERATIONAL lets AddMessage send straight away. Disconnect treats any state above
        /// NOT_CONNECTED as a link to close, including values from FIRST_DERIVED_CONNECTION_STATE
        /// upward.
        /// </summary>
        public const Int32 NOT_CONNECTED = 0;
        public const Int32 CREATING_CONNECTION = 1;
        public const Int32 CONNECTED = 2;
        public const Int32 FIRST_DERIVED_CONNECTION_STATE = 3;
        public const Int32 OPERATIONAL = 32767;

        /// <summary>
        /// Retry count for a message that needs no reply. When its queue timer fires, QueueTimeOut
        /// drops it as current and sends the next item instead of reconnecting.
        /// </summary>
        public const Int32 EXPECT_NO_RESPONSE = -2;

        public delegate void ConnectStateChangedEventHandler(Int32 newState, Int32 oldState);
        private ConnectStateChangedEventHandler connectStateChangedEventHandler;
        /// <summary>
        /// Handlers receive (newState, oldState) from SetConnectState. The synchronized add and
        /// remove lock on this instance, so subscriptions made from different threads don't
        /// overwrite each other.
        /// </summary>
        public event ConnectStateChangedEventHandler onConnectStateChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                connectStateChangedEventHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                connectStateChangedEventHandler -= value;
            }
        }

        /// <summary>
        /// CONNECTION_TIMEOUT and CONNECTION_RETRY also stand in for a message's Timeout or Retries
        /// when that value is -1, so they set the default reply wait and resend count.
        /// </summary>
        protected Int32 CONNECTION_TIMEOUT = 30000;
        protected Int32 CONNECTION_RETRY = 0;
        protected Int32 PING_TIME_PERIOD = 30000;

        /// <summary>
        /// Wait before reconnecting after a drop, used when OnDisconnected returns a reconnectTime
        /// of zero or less.
        /// </summary>
        protected Int32 DEFERRED_CONNECT_TIME = 3000;

        /// <summary>
        /// When above zero, each handled reply waits this long on _delayBetweenMessagesTimer before
        /// the next send. While that field is non-null, SendNextMessage does nothing.
        /// </summary>
        protected Int32 DELAY_BETWEEN_MESSAGES = 0;
        private Timer.AsyncTimer _delayBetweenMessagesTimer = null;

        private Timer.AsyncTimer _deferredConnectTimer = null;
        /// <summary>
        /// Received text not yet consumed by OnHandleInput. It is reset to empty on each Connect.
        /// </summary>
        private String _inputBuffer;

        /// <summary>
        /// Pending messages, highest Priority first and FIFO among equals. Entries whose Message
        /// was set to null by RemoveTaggedBlocks stay in place and are skipped when dequeued.
        /// </summary>
        private List<MessageItem> _lstMessages = new List<MessageItem>();

        /// <summary>
        /// Characters of the current message not yet sent in character-spacing mode.
        /// </summary>
        private String _spacedData;

        private Sync _messagesLock = new Sync();

        private Timer.AsyncTimer _queueTimer = null;
        /// <summary>
        /// Messages sent since the last completed block. On a drop they are put back on the queue,
        /// so an interrupted block is resent from its first message.
        /// </summary>
        private List<MessageItem> _lstRetry = new List<MessageItem>();
        /// <summary>
        /// The message awaiting a reply. Null means the next queued item may be sent.
        /// </summary>
        private MessageItem _currentMessage = null;


        private Timer.AsyncTimer _pingTimer = null;
        private Timer.AsyncTimer _connectingFailedTimer = null;

        /// <summary>
        /// Echo resend timeout for character spacing. At 0, StartEchoTimer never arms a timer.
        /// </summary>
        protected Int32 ECHO_CHAR_CONNECTION_TIMEOUT = 0;
        protected Int32 SPACING_CHAR_CONNECTION_RETRY = 1;
        private Timer.AsyncTimer _echoTimer;

        /// <summary>
        /// With _characterSpacing also set, this makes every received chunk count as the echo that
        /// releases the next spaced character.
        /// </summary>
        private Boolean _hasSerialEcho = false;
        private Boolean _characterSpacing = false;
        private char _spacedChar;
        private Int32 _spacedTimeout = 0;
        private Int32 _spacedRetry = 0;


        protected System.Text.Encoding ENCODING = System.Text.Encoding.UTF8;
        protected System.Text.Encoding BYTE_ENCODING = System.Text.Encoding.GetEncoding(28591);


        private CommsInterface _comms = null;
        private Boolean _commsOpen = false;
        private Int32 _connectState = NOT_CONNECTED;

        public String DebugSystem { get { return _debug.Name; } }



        protected Int32 ConnectState { get { return _connectState; } }
        protected Boolean CommsOpen { get { return _commsOpen; } }


        private Printer _debug;

        public MessageHandler()
        {
            _debug = Manager.CreatePrinter(this);
            _debug.PrintLine("Created message handler");
        }

        /// <summary>
        /// Must run before OpenComms, which reaches _comms.Connect. The subscriptions route link
        /// status and received bytes into OnConnectionStatusChanged and OnReceivedFromNetwork.
        /// </summary>
        public virtual void Initialize(CommsInterface comms)
        {
            _debug.PrintLine("Initialized message handler");
            _comms = comms;
            _comms.onConnectionStatusChanged += new ConnectionStatusChangedEventHandler(OnConnectionStatusChanged);
            _comms.onReceivedFromNetwork += new ReceivedFromNetworkEventHandler(OnReceivedFromNetwork);
        }

        public void Initialize(CommsInterface comms, Boolean serialecho, Boolean characterSpacing)
        {
            Initialize(comms);
            _hasSerialEcho = serialecho;
            _characterSpacing = characterSpacing;
        }


        /// <summary>
        /// Setting _commsOpen lets later drops schedule reconnects and lets AddMessage start a
        /// connection. The link is only touched when the state is NOT_CONNECTED.
        /// </summary>
        public void OpenComms()
        {
            _debug.PrintLine("openComms() " + _connectState);
            _commsOpen = true;
            if (_connectState == NOT_CONNECTED)
            {
                Connect();
            }
        }

        /// <summary>
        /// Drops every queued and in-flight message. Disconnect(false) does not refill the queue
        /// here because it was just cleared beforehand. A reconnect still pending from a drop is
        /// cancelled; OpenComms connects again.
        /// </summary>
        public void CloseComms()
        {
            _debug.PrintLine("closing connection");
            if (_commsOpen)
            {
                // Cleared first so that a disconnect notification arriving afterwards does not
                // schedule a deferred reconnect, because OnConnectionStatusChanged checks this
                // flag.
                _commsOpen = false;
                try
                {
                    _messagesLock.Lock();
                    _lstMessages.Clear();
                }
                finally
                {
                    _messagesLock.Unlock();
                }
                _lstRetry.Clear();
                _currentMessage = null;
                if (_deferredConnectTimer != null)
                {
                    _deferredConnectTimer.Stop();
                }
                _debug.PrintLine("Diconnect false 1");
                Disconnect(false);
                SetConnectState(NOT_CONNECTED);
            }
        }

        /// <summary>
        /// Drops the link and connects again at once. Disconnect(false) requeues an interrupted
        /// block and sets NOT_CONNECTED, which Connect requires. Nothing happens after CloseComms.
        /// </summary>
        protected virtual void Reconnect()
        {
            if (_commsOpen)
            {
                _debug.PrintLine("Diconnect false 2");
                Disconnect(false);
                Connect();
            }
        }

        /// <summary>
        /// Cancels queued blocks carrying tag by setting their Message to null, without removing
        /// the entries. A run starts at a matching BLOCKSTART or SINGLE and continues through
        /// following items with the same tag until a BLOCKEND or SINGLE closes it. Any other item,
        /// or an already cancelled one, breaks the run. Example with tag A: [A/BLOCKSTART,
        /// A/BLOCKEND, B/SINGLE, A/SINGLE] cancels the first, second and fourth items and keeps B.
        /// </summary>
        private void RemoveTaggedBlocks(String tag)
        {
            Boolean remove = false;
            try
            {
                _messagesLock.Lock();
                foreach (MessageItem itm in _lstMessages)
                {
                    if ((itm.Message != null) && (itm.Tag == tag))
                    {
                        // Equivalent to remove || BLOCKSTART || SINGLE, so it either continues an
                        // open run or starts a new one.
                        remove = !((!remove) && (itm.TagBlock != BlockTagsType.BLOCKSTART)) || (itm.TagBlock == BlockTagsType.SINGLE);
                        if (remove)
                        {
                            _debug.PrintLine("Queue:removeTaggedBlocks(), removing: { value=" + itm.Message.ToString()
                                + ", blockState=" + itm.TagBlock.ToString() + " }");
                            itm.Message = null;
                        }
                        // Keeps the run open only while its closing item has not been reached.
                        remove = remove && ((itm.TagBlock != BlockTagsType.BLOCKEND) && (itm.TagBlock != BlockTagsType.SINGLE));
                    }
                    else
                    {
                        remove = false;
                    }
                }
            }
            finally
            {
                _messagesLock.Unlock();
            }
        }


        /// <summary>
        /// Queues a new MessageItem built from msgItm. When the link is OPERATIONAL and idle, it
        /// sends at once. Otherwise, while comms are open, it calls Connect, which does nothing
        /// unless the state is NOT_CONNECTED.
        /// </summary>
        public void AddMessage(MessageItem msgItm)
        {
            if ((msgItm == null) || (msgItm.Message == null))
            {
                _debug.PrintLine("AddMessage called with null item!");
                return;
            }
            // A new tagged BLOCKSTART or SINGLE replaces any earlier queued block with the same
            // tag.
            if ((msgItm.Tag != null) &&
                ((msgItm.TagBlock == BlockTagsType.BLOCKSTART) || (msgItm.TagBlock == BlockTagsType.SINGLE)))
            {
                _debug.PrintLine("Adding: " + msgItm.Message.ToString() + " and removing all previous with tag: "
                    + msgItm.Tag.ToString());
                RemoveTaggedBlocks(msgItm.Tag);
            }
            // Items outside any block count as one-item blocks, so the retry list is cleared on
            // the send that follows them.
            if (msgItm.TagBlock == BlockTagsType.NONE)
            {
                msgItm.TagBlock = BlockTagsType.SINGLE;
            }
            Double oldestQueueAge;
            try
            {
                _debug.PrintLine("Locking queue to add message");
                _messagesLock.Lock();
                MessageItem newMessage = new MessageItem(msgItm);
                Int32 priority = newMessage.Priority;
                Int32 pos = _lstMessages.Count;
                // Walks back past lower-priority items, so the new item lands after every item of
                // equal or higher priority. Example: priorities [5,3,3] and a new 4 give pos 1 and
                // [5,4,3,3].
                while ((pos > 0) && (priority > _lstMessages.ElementAt(pos - 1).Priority))
                {
                    pos--;
                }
                newMessage.markAsQueued();
                _lstMessages.Insert(pos, newMessage);

                _debug.PrintLine("Message added to queue: " + msgItm.Tag + " at " + pos + " of " + _lstMessages.Count);
                oldestQueueAge = _lstMessages.First().getQueueAge();
            }
            finally
            {
                _messagesLock.Unlock();
                _debug.PrintLine("Unlocked queue after add message");
            }
            _debug.PrintLine("_connectState  " + _connectState + "   _commsOpen " + _commsOpen);

            // If the oldest queued item (read under the lock above) has waited over 120 seconds,
            // the reply to the current message is given up on so the queue can move.
            if ((_currentMessage != null) && (oldestQueueAge > 2 * 60))
            {
                _debug.PrintLine("Queue has been blocked for 2 minutes. Cancelling wait for response to " + _currentMessage.Message.ToString());
                _currentMessage = null;
            }

            // In any other state the item just waits in the queue until a handled reply advances
            // it.
            if ((_connectState == OPERATIONAL) && (_currentMessage == null))
            {
                SendNextMessage();
            }
            else if (_commsOpen)
            {
                Connect();
            }
        }


        /// <summary>
        /// Hook that sees the whole buffer before normal parsing. A non-null return replaces the
        /// buffer.
        /// </summary>
        protected virtual String OnHandleSpecialCaseInput(String inputBuffer, MessageItem lastSent)
        {
            return null;
        }

        /// <summary>
        /// Parses the front of inputBuffer and returns what is left. more says the reply is not
        /// finished, and async keeps the piece from counting as the reply. A null return ends
        /// OnReceivedFromNetwork's loop. Any non-null return, even an unchanged buffer, runs
        /// another pass, so an override must return null once nothing more can be parsed.
        /// </summary>
        protected virtual String OnHandleInput(String inputBuffer, MessageItem lastSent, out Boolean more, out Boolean async)
        {
            more = false;
            async = false;
            return "";
        }


        /// <summary>
        /// Called on a drop with the unparsed buffer. Returning null leaves the buffer and forces
        /// the in-flight block to be requeued. Otherwise the return replaces the buffer and
        /// retryLastSent decides.
        /// </summary>
        protected virtual String OnHandleInputOnClose(String inputBuffer, MessageItem lastSent, out Boolean retryLastSent)
        {
            retryLastSent = false;
            return null;
        }


        /// <summary>
        /// The default goes straight to OPERATIONAL and starts the heartbeat timer. An override
        /// that leaves the state at CONNECTED or a derived value keeps AddMessage from sending
        /// directly.
        /// </summary>
        protected virtual void OnConnected()
        {
            SetConnectState(OPERATIONAL);
            if (PING_TIME_PERIOD > 0)
            {
                _pingTimer = new AsyncTimer("PingTimer");
                _pingTimer.Callback = new TimerCallback(_onSendHeartbeat);
                _pingTimer.CreateTimer(PING_TIME_PERIOD);
            }
        }

        /// <summary>
        /// keepDisconnected stops the automatic reconnect, and a reconnectTime above zero overrides
        /// DEFERRED_CONNECT_TIME. Only OnConnectionStatusChanged uses the outputs.
        /// </summary>
        protected virtual void OnDisconnected(out Boolean keepDisconnected, out Int32 reconnectTime)
        {
            keepDisconnected = false;
            reconnectTime = 0;
        }


        /// <summary>
        /// The default sends nothing. It only restarts the ping timer through HeartbeatReceived.
        /// </summary>
        protected virtual void OnSendHeartbeat()
        {
            HeartbeatReceived();
        }


        protected virtual void OnSendMessageNow(MessageItem msg)
        {
            SendToNetwork(msg);
        }


        /// <summary>
        /// msg is made current before sending because SendToNetwork's StartQueueTimer writes the
        /// retry count into _currentMessage. The retry list restarts only when the previous current
        /// message closed a block, so it holds every message of the block in progress.
        /// </summary>
        protected void SendImmediateMessage(MessageItem msg)
        {
            _debug.PrintLine("Sending: " + msg.Message);
            if ((_currentMessage != null) &&
                ((_currentMessage.TagBlock == BlockTagsType.BLOCKEND) || (_currentMessage.TagBlock == BlockTagsType.SINGLE)))
            {
                _lstRetry.Clear();
            }
            _lstRetry.Add(new MessageItem(msg));
            _currentMessage = msg;
            OnSendMessageNow(msg);
        }


        /// <summary>
        /// The handler is read into a local so that an unsubscribe between the null check and the
        /// call cannot leave it null.
        /// </summary>
        protected void SetConnectState(Int32 connectState)
        {
            Int32 prevState = _connectState;
            _connectState = connectState;
            var newConnectStateChangedEventHandler = connectStateChangedEventHandler;
            if (newConnectStateChangedEventHandler != null)
            {
                newConnectStateChangedEventHandler(connectState, prevState);
            }
        }

        /// <summary>
        /// Restarts the ping countdown, so the next heartbeat fires PING_TIME_PERIOD after this
        /// call.
        /// </summary>
        protected void HeartbeatReceived()
        {
            _debug.PrintLine("heartbeatReceived");
            if (_pingTimer != null)
            {
                _pingTimer.Stop();
            }
            if (PING_TIME_PERIOD > 0)
            {
                _pingTimer = new AsyncTimer("PingTimer");
                _pingTimer.Callback = new TimerCallback(_onSendHeartbeat);
                _pingTimer.CreateTimer(PING_TIME_PERIOD);
            }
        }


        /// <summary>
        /// Byte arrays go out as they are, and HTTPMsg objects go through ExtendedCommsInterface.
        /// Anything else is sent as its ToString text in ENCODING. In character-spacing mode only
        /// the first character is sent here, and OnReceivedFromNetwork releases each later one as
        /// echoes arrive.
        /// </summary>
        protected void SendToNetwork(MessageItem msg)
        {
            // Spacing mode starts its own queue timer below, even when InhibitTimer is set.
            if (!msg.InhibitTimer && !_characterSpacing)
            {
                StartQueueTimer(msg.Timeout, msg.Retries);
            }
            if (msg.Message.GetType() == typeof(Byte[]))
            {
                _comms.SendData((Byte[])msg.Message);
            }
            else if (msg.Message is Janus.Comms.HTTPMsg)
            {
                ExtendedCommsInterface extendedComms = _comms as ExtendedCommsInterface;
                extendedComms.SendData(msg.Message);
            }
            else if (!_characterSpacing)
            {
                Byte[] byteArray = ENCODING.GetBytes(msg.Message.ToString().ToCharArray());
                _comms.SendData(byteArray);
            }
            else
            {
                String msgData = msg.Message.ToString();
                StartQueueTimer(msg.Timeout, msg.Retries);
                StartEchoTimer();
                _spacedChar = msgData[0];
                Byte[] byteArray = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
                _comms.SendData(byteArray);
                _spacedData = msgData.Substring(1);
                _spacedTimeout = msg.Timeout;
                _spacedRetry = msg.Retries;
            }
        }


        /// <summary>
        /// Subclasses call this once input answers the current message, so QueueTimeOut neither
        /// resends nor reconnects.
        /// </summary>
        protected void NetworkResponseReceived()
        {
            StopQueueTimer();
        }


        /// <summary>
        /// Works only from NOT_CONNECTED. Resetting the current message and buffer keeps old
        /// partial input from being read as a reply on the new link. The state becomes
        /// CREATING_CONNECTION before _comms.Connect, so a connected report raised during that call
        /// is not overwritten. The failure timer is not stopped on success; its callback checks the
        /// state instead.
        /// </summary>
        private void Connect()
        {
            _debug.PrintLine("Connect() " + _connectState);
            if (_connectState == NOT_CONNECTED)
            {
                _debug.PrintLine("_connect()");
                _currentMessage = null;
                _inputBuffer = "";
                SetConnectState(CREATING_CONNECTION);
                _comms.Connect();
                if (CONNECTION_TIMEOUT > 0)
                {
                    if (_connectingFailedTimer != null) _connectingFailedTimer.Stop();
                    _connectingFailedTimer = new AsyncTimer("ConnectingFailedTimer");
                    _connectingFailedTimer.Callback = new TimerCallback(OnConnectingFailedCallback);
                    _connectingFailedTimer.Start(CONNECTION_TIMEOUT);
                }
            }
        }

        /// <summary>
        /// Treats a connect that outlasts CONNECTION_TIMEOUT as a drop, so
        /// OnConnectionStatusChanged(false) requeues and schedules the next attempt.
        /// </summary>
        private void OnConnectingFailedCallback(AsyncTimer timer)
        {
            _debug.PrintLine("Failed to connect after trying to " + CONNECTION_TIMEOUT + "ms.  Disconnecting");
            _connectingFailedTimer = null;
            if (_connectState == CREATING_CONNECTION)
            {
                _debug.PrintLine("Diconnect false 3");
                Disconnect(false);
                OnConnectionStatusChanged(false);
            }
        }


        /// <summary>
        /// Acts only when the state is above NOT_CONNECTED. Unless discardRetryQueue is set, an
        /// interrupted block is moved from _lstRetry to the end of the queue, not placed by
        /// priority. The link is then closed and the reply, ping, echo, reconnect and delay timers
        /// are stopped. OnDisconnected's outputs are ignored here.
        /// </summary>
        private void Disconnect(Boolean discardRetryQueue)
        {
            _debug.PrintLine("Disconnect()");
            if (_connectState > NOT_CONNECTED)
            {
                if ((_connectState == OPERATIONAL) && (_currentMessage != null))
                {
                    MessageItem msg;
                    while (_lstRetry.Count > 0)
                    {
                        msg = _lstRetry.First();
                        try
                        {
                            // Used only for the log line. A Message that is neither Byte[] nor
                            // String throws on the cast and is logged as unprintable.
                            Byte[] byteArray = msg.Message as Byte[];
                            if (byteArray == null)
                            {
                                byteArray = ENCODING.GetBytes((String)msg.Message);
                            }
                            _debug.PrintLine("Meta: " + ENCODING.GetString(byteArray, 0, byteArray.Length));
                        }
                        catch (Exception)
                        {
                            _debug.PrintLine("Meta: couldn't be printed");
                        }

                        _lstRetry.RemoveAt(0);
                        if (!discardRetryQueue)
                        {
                            try
                            {
                                _messagesLock.Lock();
                                msg.markAsQueued();
                                _lstMessages.Add(msg);
                            }
                            finally
                            {
                                _messagesLock.Unlock();
                            }
                        }
                    }
                }
                _debug.PrintLine("comms disconnect");
                _comms.Disconnect();
                SetConnectState(NOT_CONNECTED);
                Boolean keepDisconnected;
                Int32 reconnectTime;
                OnDisconnected(out keepDisconnected, out reconnectTime);
                StopQueueTimer();
                if (_pingTimer != null)
                {
                    _pingTimer.Stop();
                }
                if (_echoTimer != null)
                {
                    _echoTimer.Stop();
                }
                if (_deferredConnectTimer != null)
                {
                    _deferredConnectTimer.Stop();
                }
                if (_delayBetweenMessagesTimer != null)
                {
                    _delayBetweenMessagesTimer.Stop();
                }
            }
        }

        /// <summary>
        /// When connected, the state becomes CONNECTED and then OnConnected runs, which by default
        /// moves on to OPERATIONAL. When disconnected, the subclass finishes the buffer and the
        /// block in flight is requeued if asked. Unless CloseComms ran or the subclass keeps the
        /// link down, DeferredConnect is then scheduled.
        /// </summary>
        private void OnConnectionStatusChanged(Boolean connected)
        {
            _debug.PrintLine("OnConnectionStatusChanged(" + connected + ")");
            if (connected)
            {
                SetConnectState(CONNECTED);
                OnConnected();
                if (_deferredConnectTimer != null)
                {
                    _deferredConnectTimer.Stop();
                }
            }
            else //should be disconnected
            {
                MessageItem retryMsg = _currentMessage;
                Boolean retryLast;
                String tmpInputBuffer = OnHandleInputOnClose(_inputBuffer, retryMsg, out retryLast);
                if (tmpInputBuffer == null)
                {
                    retryLast = true;
                }
                else
                {
                    _inputBuffer = tmpInputBuffer;
                }
                if (_currentMessage != null)
                {
                    _currentMessage = null;
                    if (retryLast)
                    {
                        while (_lstRetry.Count > 0)
                        {
                            MessageItem msg = _lstRetry.First();
                            _lstRetry.RemoveAt(0);
                            try
                            {
                                _messagesLock.Lock();
                                msg.markAsQueued();
                                _lstMessages.Add(msg);
                            }
                            finally
                            {
                                _messagesLock.Unlock();
                            }
                        }
                    }
                }
                Boolean keepDisconnected;
                Int32 reconnectTime;
                OnDisconnected(out keepDisconnected, out reconnectTime);
                SetConnectState(NOT_CONNECTED);
                _debug.PrintLine("defer connect? _commsOpen " + _commsOpen + " keepDisconnected " + keepDisconnected);
                if (_commsOpen && !keepDisconnected)
                {
                    // Example: a reconnectTime of 0 waits DEFERRED_CONNECT_TIME (3000 by default),
                    // while 10000 waits 10000.
                    reconnectTime = (reconnectTime > 0) ? reconnectTime : DEFERRED_CONNECT_TIME;

                    // Stopping the old timer first keeps two reconnect attempts from being pending
                    // at once.
                    if (_deferredConnectTimer != null)
                    {
                        _deferredConnectTimer.Stop();
                    }
                    _deferredConnectTimer = new AsyncTimer("DeferredConnectTimer");
                    _deferredConnectTimer.Callback = new TimerCallback(DeferredConnect);
                    _deferredConnectTimer.CreateTimer(reconnectTime);
                }
            }
        }


        /// <summary>
        /// Connect does nothing unless the state is NOT_CONNECTED, so a late firing after a
        /// successful connect has no effect.
        /// </summary>
        private void DeferredConnect(AsyncTimer from)
        {
            _debug.PrintLine("DeferredConnect timeout");
            if (_deferredConnectTimer != null)
            {
                _deferredConnectTimer.Stop();
            }
            Connect();
        }

        /// <summary>
        /// Appends the decoded bytes, then calls OnHandleInput until it returns null or throws. The
        /// queue advances when parsing threw, or when some pass finished a non-async reply while
        /// the current message stayed the one seen before parsing. If the current message changed
        /// during parsing, nothing more is sent here.
        /// </summary>
        protected void OnReceivedFromNetwork(Byte[] rxData)
        {
            MessageItem retryMsg = _currentMessage;
            _inputBuffer += ENCODING.GetString(rxData, 0, rxData.Length);
            _debug.PrintLine("OnReceivedFromNetwork inputBuffer = " + _inputBuffer);

            // In echo-spaced mode any received chunk is taken as the echo of the last character
            // sent.
            if (_hasSerialEcho && _characterSpacing)
            {
                StopEchoTimer();
                SendNextSpacedChar();
            }
            String tmpInputBuffer = OnHandleSpecialCaseInput(_inputBuffer, retryMsg);
            if (tmpInputBuffer != null)
            {
                _inputBuffer = tmpInputBuffer;
                _debug.PrintLine("_onReceivedFromNetwork special case, inputBuffer = " + _inputBuffer);
            }
            if (_inputBuffer.Length > 0)
            {
                MessageItem lastMsg = _currentMessage;
                Boolean handled = false;
                Boolean success = true;
                tmpInputBuffer = _inputBuffer;
                while (tmpInputBuffer != null)
                {
                    Boolean more = false;
                    Boolean moreComing = false;
                    Boolean async = false;
                    try
                    {
                        // _inputBuffer holds the remainder from the previous pass, and retryMsg is
                        // the message that was current when the data arrived.
                        tmpInputBuffer = OnHandleInput(_inputBuffer, retryMsg, out more, out async);
                        moreComing = more;
                        if (tmpInputBuffer == null)
                        {
                            _debug.PrintLine("_onReceivedFromNetwork nothing more to process (handled = "
                                + handled + ", moreComing = " + more + ")");
                        }
                        else
                        {
                            if (!async)
                            {
                                // Example: a pass returning more=false and async=false sets
                                // handled, while more=true alone does not. Once set, handled stays
                                // true for the rest of the loop.
                                handled = handled || !moreComing;
                            }
                            _inputBuffer = tmpInputBuffer;
                            _debug.PrintLine("_onReceivedFromNetwork complete message, handled = " + handled
                                + " more = " + moreComing + " async = " + async + " input len = "
                                + (_inputBuffer == null ? 0 : _inputBuffer.Length) + " inputBuffer = "
                                + _inputBuffer);
                        }
                    }
                    catch (Exception e)
                    {
                        _debug.PrintLine("Exception in OnReceivedFromNetwork: " + e.ToString());
                        // A failing parse discards the whole buffer and still advances the queue
                        // below.
                        _inputBuffer = "";
                        tmpInputBuffer = null;
                        success = false;
                    }
                }
                if (!success || (handled && (_currentMessage == lastMsg)))
                {
                    if (DELAY_BETWEEN_MESSAGES > 0)
                    {
                        if (_delayBetweenMessagesTimer != null)
                        {
                            _delayBetweenMessagesTimer.Stop();
                        }
                        _delayBetweenMessagesTimer = new AsyncTimer("DelayBetweenMessagesTimer");
                        _delayBetweenMessagesTimer.Callback = new TimerCallback(DelayBetweenMessagesTimeOut);
                        _delayBetweenMessagesTimer.CreateTimer(DELAY_BETWEEN_MESSAGES);
                    }
                    else
                    {
                        SendNextMessage();
                    }
                }
            }
        }

        /// <summary>
        /// Stops the timer before OnSendHeartbeat, so any restart through HeartbeatReceived leaves
        /// a single timer running.
        /// </summary>
        private void _onSendHeartbeat(AsyncTimer firedBy)
        {
            _debug.PrintLine("_onSendHeartbeat() called");
            if (_pingTimer != null)
            {
                _pingTimer.Stop();
            }
            OnSendHeartbeat();

        }

        private void SendNextMessage()
        {
            SendNextMessage(false);
        }

        /// <summary>
        /// Nothing is sent while a delay timer is set; DelayBetweenMessagesTimeOut clears the field
        /// before calling back in. An empty queue ends the current exchange and hands over to
        /// SendNextPoll. Otherwise cancelled entries are discarded under the lock until one with a
        /// Message turns up. If none does, the recursive call finds the queue empty and polls.
        /// </summary>
        private void SendNextMessage(Boolean immediatePoll)
        {
            if (_delayBetweenMessagesTimer != null)
            {
                _debug.PrintLine("SendNextMessage() - delaying between Messages");
                return;
            }
            _debug.PrintLine("SendNextMsg()");
            _debug.PrintLine("Number in QUEUE " + _lstMessages.Count);
            if (_lstMessages.Count == 0)
            {
                _debug.PrintLine("No more messages to send");
                _currentMessage = null;
                _lstRetry.Clear();
                StopQueueTimer();
                SendNextPoll(immediatePoll);
                return;
            }
            MessageItem msg = new MessageItem();
            try
            {
                _debug.PrintLine("Locking queue to remove message");
                _messagesLock.Lock();
                while ((msg.Message == null) && (_lstMessages.Count > 0))
                {
                    msg = _lstMessages.First();
                    _lstMessages.RemoveAt(0);
                }
            }
            finally
            {
                _messagesLock.Unlock();
                _debug.PrintLine("Unlocked queue, removed message: " + msg.Message + " remaining: " + _lstMessages.Count);
            }
            if ((msg.Message == null))
            {
                SendNextMessage();
                return;
            }
            SendImmediateMessage(msg);
        }

        protected virtual void SendNextPoll()
        {
        }
        /// <summary>
        /// The default ignores immediatePoll and calls SendNextPoll().
        /// </summary>
        protected virtual void SendNextPoll(Boolean immediatePoll)
        {
            SendNextPoll();
        }

        private void DelayBetweenMessagesTimeOut(AsyncTimer firedBy)
        {
            _debug.PrintLine("_delayBetweenMessagesTimeOut()");
            if (_delayBetweenMessagesTimer != null)
            {
                _delayBetweenMessagesTimer.Stop();
                _delayBetweenMessagesTimer = null;
            }
            SendNextMessage();
        }

        /// <summary>
        /// A -1 timeout or retry means the class defaults. A timeout of zero or less becomes 1, so
        /// QueueTimeOut fires almost at once and paces the queue along. Example: Timeout -1 with
        /// Retries 2 arms 30000 and stores 2 retries on the current message.
        /// </summary>
        private void StartQueueTimer(Int32 timeout, Int32 retry)
        {
            StopQueueTimer();

            timeout = (timeout != -1) ? timeout : CONNECTION_TIMEOUT;
            retry = (retry != -1) ? retry : CONNECTION_RETRY;
            if (timeout > 0)
            {
                _debug.PrintLine("_startQueueTimer  " + timeout);
            }
            else
            {
                timeout = 1;
                _debug.PrintLine("_startQueueTimer - to pace ");
            }
            if (_currentMessage != null)
            {
                _currentMessage.Retries = retry;
                _debug.PrintLine("_startQueueTimer retry num = " + retry);
            }
            _queueTimer = new AsyncTimer("QueueTimeOut");
            _queueTimer.Callback = new TimerCallback(QueueTimeOut);
            _queueTimer.CreateTimer(timeout);
        }



        /// <summary>
        /// Retries above 0 are decremented and the message resent; by default the resend restarts
        /// the timer with the lowered count. At 0 the handler reconnects. EXPECT_NO_RESPONSE
        /// forgets the message and sends the next, and other negatives send the next while it stays
        /// current. Example: Retries 2 gives two resends, then Reconnect on the third timeout. With
        /// no current message it also reconnects.
        /// </summary>
        private void QueueTimeOut(AsyncTimer firedBy)
        {
            _debug.PrintLine("_queueTimeOut timer timeout  " + _currentMessage);
            if (_currentMessage != null)
            {
                if (_currentMessage.Retries > 0)
                {
                    _currentMessage.Retries = _currentMessage.Retries - 1;
                    _debug.PrintLine("retry (" + _currentMessage.Retries + ") " + _currentMessage);
                    OnSendMessageNow(_currentMessage);
                }
                else
                {
                    StopQueueTimer();
                    if (_currentMessage.Retries == EXPECT_NO_RESPONSE)
                    {
                        _currentMessage = null;
                        SendNextMessage();
                    }
                    else if (_currentMessage.Retries < 0)
                    {
                        SendNextMessage();
                    }
                    else
                    {
                        Reconnect();
                    }
                }
                return;
            }
            Reconnect();
        }

        private void StopQueueTimer()
        {
            _debug.PrintLine("Stopping queue timer");
            if (_queueTimer != null)
            {
                _queueTimer.Stop();
                _queueTimer = null;
            }
        }




        /// <summary>
        /// Does nothing unless ECHO_CHAR_CONNECTION_TIMEOUT is above 0, and it is 0 by default.
        /// </summary>
        private void StartEchoTimer()
        {
            if (ECHO_CHAR_CONNECTION_TIMEOUT > 0)
            {
                StopEchoTimer();
                _echoTimer = new AsyncTimer("EchoTimer");
                _echoTimer.Callback = new TimerCallback(EchoTimeOut);
                _echoTimer.CreateTimer(ECHO_CHAR_CONNECTION_TIMEOUT);
            }
        }

        /// <summary>
        /// Resends the same character and rearms, repeating until an echo arrives or the timer is
        /// stopped.
        /// </summary>
        private void EchoTimeOut(AsyncTimer firedBy)
        {
            StartEchoTimer();
            Byte[] byteArray = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
            _comms.SendData(byteArray);
        }

        private void StopEchoTimer()
        {
            if (_echoTimer != null)
            {
                _echoTimer.Stop();
            }
        }

        /// <summary>
        /// The echo timer is armed only if more characters follow, so after the final character no
        /// resend is scheduled.
        /// </summary>
        private void SendNextSpacedChar()
        {
            _debug.PrintLine("_sendNextSpacedChar " );
            if ((_spacedData != null) && (_spacedData.Length > 0))
            {
                _spacedChar = _spacedData[0];
                _spacedData = _spacedData.Substring(1);
                if (_spacedData != "")
                {
                    StartEchoTimer();
                }
                Byte[] byteArray = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
                _comms.SendData(byteArray);
            }
        }

    }
}
