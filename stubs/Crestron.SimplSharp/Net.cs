// Replacement for the Crestron SimplSharp SDK (URLs and the HTTP/HTTPS client core): written from the
// callers in src/, handing the work on to System.Net.Http. The Http and Https namespaces share it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace Crestron.SimplSharp.Net
{
    public class UrlParser
    {
        private readonly string _url;

        public UrlParser(string url)
        {
            _url = url;
        }

        public override string ToString()
        {
            return _url;
        }
    }

    /// <summary>The headers of a request or a reply, in the order they were set.</summary>
    public class HeaderCollection<T> : IEnumerable<T> where T : Http.HttpHeader
    {
        private readonly List<T> _headers = new List<T>();
        private readonly Func<string, string, T> _make;

        internal HeaderCollection(Func<string, string, T> make)
        {
            _make = make;
        }

        public string ContentType { get; set; }

        public void AddHeader(T header)
        {
            _headers.Add(header);
        }

        public void SetHeaderValue(string name, string value)
        {
            _headers.RemoveAll(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));
            Add(name, value);
        }

        internal void Add(string name, string value)
        {
            AddHeader(_make(name, value));
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _headers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class ClientRequest<T> where T : Http.HttpHeader
    {
        protected ClientRequest(Func<string, string, T> make)
        {
            Header = new HeaderCollection<T>(make);
        }

        public UrlParser Url { get; set; }
        public string ContentString { get; set; }
        public HeaderCollection<T> Header { get; private set; }
    }

    public abstract class ClientResponse<T> where T : Http.HttpHeader
    {
        protected ClientResponse(Func<string, string, T> make)
        {
            Header = new HeaderCollection<T>(make);
        }

        public int Code { get; internal set; }
        public string ContentString { get; internal set; }
        public HeaderCollection<T> Header { get; private set; }
    }

    /// <summary>
    /// Synchronous request/reply over one shared System.Net.Http pool. Every header that is set goes
    /// on the wire once, as set; content headers go on the content. The reply is returned whatever
    /// its status; an HttpRequestException means no reply came.
    /// </summary>
    public abstract class ClientBase : IDisposable
    {
        private static readonly System.Net.Http.HttpClient Pool = new System.Net.Http.HttpClient(
            new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false, UseProxy = false });

        public string UserName { get; set; }
        public string Password { get; set; }
        public bool KeepAlive { get; set; }
        public string UserAgent { get; set; }

        protected TResp Send<T, TResp>(string method, ClientRequest<T> request, TResp response,
            Func<HttpRequestException, Exception> noReply)
            where T : Http.HttpHeader where TResp : ClientResponse<T>
        {
            var message = new HttpRequestMessage(new HttpMethod(method), request.Url.ToString());
            var content = new ByteArrayContent(Encoding.UTF8.GetBytes(request.ContentString ?? ""));
            bool hasContent = request.ContentString != null;
            var headers = request.Header.Select(h => new KeyValuePair<string, string>(h.Name, h.Value)).ToList();
            if (UserName != null && Password != null)
            {
                AddIfMissing(headers, "Authorization",
                    "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password)));
            }
            AddIfMissing(headers, "User-Agent", UserAgent);
            AddIfMissing(headers, "Content-Type", request.Header.ContentType);
            foreach (var h in headers)
            {
                if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value))
                {
                    content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    hasContent = true;
                }
            }
            if (hasContent)
            {
                message.Content = content;
            }

            HttpResponseMessage reply;
            try
            {
                reply = Pool.Send(message);
            }
            catch (HttpRequestException e)
            {
                throw noReply(e);
            }
            response.Code = (int)reply.StatusCode;
            response.ContentString = reply.Content.ReadAsStringAsync().Result;
            foreach (var h in reply.Headers.Concat(reply.Content.Headers))
            {
                foreach (string value in h.Value)
                {
                    response.Header.Add(h.Key, value);
                }
            }
            return response;
        }

        /// <summary>A client-wide setting goes on the wire only where the request has no such header.</summary>
        private static void AddIfMissing(List<KeyValuePair<string, string>> headers, string name, string value)
        {
            if (value != null && !headers.Any(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)))
            {
                headers.Add(new KeyValuePair<string, string>(name, value));
            }
        }

        /// <summary>Nothing to free: the connection pool is shared.</summary>
        public void Dispose()
        {
        }
    }
}
