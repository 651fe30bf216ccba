using System;
using Janus.Debug;
using Janus.MessageHandler;


namespace VWProcessorSharp
{
    /// <summary>
    /// The HTTP handler passes each nonempty reply whole to the parent, with the request it answers.
    /// </summary>
    class VWProcessorMsgHandlerHttps : Janus.MessageHandler.MessageHandler
    {
        private Printer _debug;

        public String DebugSystem { get { return _debug.Name; } }


        private VWProcessorCS _parent;


        public VWProcessorMsgHandlerHttps(VWProcessorCS parent)
        {
            _debug = Manager.CreatePrinter(this);
            _parent = parent;
        }


        protected override String OnHandleInput(String inputBuffer, MessageItem lastSent,
        out Boolean more, out Boolean async)
        {
            more = false;
            async = false;

            // Returning null ends the parse loop. Returning "" marks the whole reply consumed.
            if ((inputBuffer == null) || (inputBuffer.Length == 0))
            {
                return null;
            }
            NetworkResponseReceived();
            _parent.OnCompleteHttpMessageReceived(lastSent, inputBuffer);
            return "";
        }
    }
}
