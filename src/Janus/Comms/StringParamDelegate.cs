using Crestron.SimplSharp;                          			// For Basic SIMPL# Classes

namespace Janus.Comms
{
    /// <summary>
    /// Delegates a callback that passes a string back to the caller.
    /// </summary>
    /// <param name="str">the data to be passed</param>
    delegate void StringParamDelegate(SimplSharpString str);
}
