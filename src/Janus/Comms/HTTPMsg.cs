using System.Collections.Generic;

namespace Janus.Comms
{
    /// <summary>
    /// This is the object passed as a request when sending a message via HTTPClient objects 
    /// </summary>
    class HTTPMsg
    {
        /// <summary>
        /// Method name constants for Method; the property itself is a plain string and accepts
        /// other values.
        /// </summary>
        public const string GET  = "GET";
        public const string POST = "POST";
        public const string PUT  = "PUT";
        /// <summary>
        /// The URL we should use in the request
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// The method that should be used in the request
        /// </summary>
        public string Method { get; set; }
        /// <summary>
        /// Dictionary of header strings where the Key is the header name and the data is the header data
        /// </summary>
        public Dictionary<string, string> Headers { get; set; }
        /// <summary>
        /// The body data of the request
        /// </summary>
        public string Data { get; set; }
    }
}
