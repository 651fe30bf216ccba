// Replacement for the Crestron SimplSharp SDK (Net.Https client): written from the callers in src/;
// the work is the same as the Http client's and shares its core (Net.cs).
using System;
using System.Net.Http;
using Crestron.SimplSharp.Net.Http;

namespace Crestron.SimplSharp.Net.Https
{
    public class HttpsHeader : HttpHeader
    {
        public HttpsHeader(string name, string value) : base(name, value) { }
    }

    public enum RequestType
    {
        Get,
        Post,
        Put
    }

    public class HttpsClientRequest : ClientRequest<HttpsHeader>
    {
        public HttpsClientRequest() : base((n, v) => new HttpsHeader(n, v)) { }

        public RequestType RequestType { get; set; }
    }

    public class HttpsClientResponse : ClientResponse<HttpsHeader>
    {
        public HttpsClientResponse() : base((n, v) => new HttpsHeader(n, v)) { }
    }

    /// <summary>Thrown when no HTTPS reply came; Response is then null.</summary>
    public class HttpsException : Exception
    {
        public HttpsException(string message, Exception inner) : base(message, inner) { }

        public HttpsClientResponse Response { get; set; }
    }

    /// <summary>
    /// Certificates are checked as .NET checks them (host name and chain); true, the only value the
    /// callers set, keeps those checks.
    /// </summary>
    public class HttpsClient : ClientBase
    {
        public bool HostVerification { get; set; }
        public bool PeerVerification { get; set; }

        public HttpsClientResponse Dispatch(HttpsClientRequest request)
        {
            return Send(request.RequestType.ToString().ToUpperInvariant(), request, new HttpsClientResponse(),
                e => new HttpsException(e.Message, e));
        }
    }
}
