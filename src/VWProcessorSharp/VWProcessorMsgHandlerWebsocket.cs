/*
 * Connects the queued message handler to a VWProcessorCS parent. Outgoing items go through
 * AddMessage, and each batch of received text is passed whole to the parent as one complete
 * message, which also stops the reply timer. When the queue runs dry, a 60-second poll timer asks
 * the parent to send a heartbeat.
 */
using System;
using Janus.Comms;
using Janus.Timer;
using Janus.Debug;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Janus.MessageHandler;


namespace VWProcessorSharp
{
    class VWProcessorMsgHandlerWebsocket : Janus.MessageHandler.MessageHandler
    {
        private Printer _debug;

        public String DebugSystem { get { return _debug.Name; } }


        private VWProcessorCS _parent;


        private Janus.Timer.AsyncTimer _pollTimer = null;


        public VWProcessorMsgHandlerWebsocket(VWProcessorCS parent)
        {
            _debug = Manager.CreatePrinter(this);
            _parent = parent;
            PING_TIME_PERIOD = 60000;
            // Received bytes are decoded and outgoing strings encoded with BYTE_ENCODING instead
            // of UTF-8.
            ENCODING = BYTE_ENCODING;
        }


        internal void SendMessage(MessageItem messageItem)
        {
            AddMessage(messageItem);
        }


        /// <summary>
        /// Called by the base when the queue empties. Replacing the timer makes the heartbeat fire
        /// 60 seconds after the latest drain.
        /// </summary>
        protected override void SendNextPoll()
        {
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
            }
            _pollTimer = new AsyncTimer("Poll");
            _pollTimer.Callback = new TimerCallback(PollTimeOut);
            _pollTimer.CreateTimer(60 * 1000);
        }

        private void PollTimeOut(AsyncTimer firedBy)
        {
            _debug.PrintLine("_pollTimeOut()");
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer = null;
            }
            _parent.wsMessageSendHeartbeat();
        }


        protected override String OnHandleInput(String inputBuffer, MessageItem lastSent,
        out Boolean more, out Boolean async)
        {
            more = false;
            async = false;

            // Returning null here ends the base input loop. The "" returned below clears the
            // buffer, so the next pass lands here.
            if ((inputBuffer == null) || (inputBuffer.Length == 0))
            {
                return null;
            }
            NetworkResponseReceived();
            _parent.OnCompleteWsMessageReceived(inputBuffer);
            return "";
        }
    }
}
