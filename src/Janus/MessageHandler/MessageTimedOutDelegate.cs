using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

namespace Janus.MessageHandler
{
    /// <summary>
    /// Delegate Function to define how the MessageChecker call back should be and therefore the 
    /// structure of the callback functions that you would write to handle a timer being resolved
    /// </summary>
    delegate void MessageTimedOutDelegate(MessageItem msg);
}
