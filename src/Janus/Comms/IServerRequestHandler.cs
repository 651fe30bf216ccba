using System.Linq;

namespace Janus.Comms
{
    /// <summary>
    /// Simple interface to define the signature of the class that is expected to handle the network responses from HTTP/Websocket 
    /// messaging system.
    /// </summary>
    interface IServerRequestHandler
    {
        /// <summary>
        /// Pass the requested data from the server to the end device class
        /// </summary>
        void HandleResponse(string response);
    }
}
