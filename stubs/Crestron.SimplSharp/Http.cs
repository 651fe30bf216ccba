// Replacement for the Crestron SimplSharp SDK (Net.Http: client and server): written from the callers
// in src/, handing the work on to System.Net.Http and HttpListener.
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.Net.Http
{
    public class HttpHeader
    {
        public HttpHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public enum RequestType
    {
        Get,
        Post,
        Put
    }

    public class HttpClientRequest : ClientRequest<HttpHeader>
    {
        public HttpClientRequest() : base((n, v) => new HttpHeader(n, v)) { }

        public RequestType RequestType { get; set; }
    }

    public class HttpClientResponse : ClientResponse<HttpHeader>
    {
        public HttpClientResponse() : base((n, v) => new HttpHeader(n, v)) { }
    }

    /// <summary>Thrown when no HTTP reply came; Response is then null.</summary>
    public class HttpException : Exception
    {
        public HttpException(string message, Exception inner) : base(message, inner) { }

        public HttpClientResponse Response { get; set; }
    }

    public class HttpClient : ClientBase
    {
        public HttpClientResponse Dispatch(HttpClientRequest request)
        {
            return Send(request.RequestType.ToString().ToUpperInvariant(), request, new HttpClientResponse(),
                e => new HttpException(e.Message, e));
        }
    }

    public delegate void OnHttpRequestHandler(object sender, OnHttpRequestArgs args);

    public class HttpServerRequest
    {
        public string QueryString { get; internal set; }
    }

    public class OnHttpRequestArgs : EventArgs
    {
        public HttpServerRequest Request { get; internal set; }
    }

    /// <summary>Listens on Port over HttpListener and raises OnHttpRequest for each request.</summary>
    public class HttpServer
    {
        private HttpListener _listener;

        public int Port { get; set; }

        public event OnHttpRequestHandler OnHttpRequest;

        public void Open()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://+:" + Port + "/");
            _listener.Start();
            Task.Run(() => Serve(_listener));
        }

        private void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var args = new OnHttpRequestArgs { Request = new HttpServerRequest { QueryString = context.Request.Url.Query.TrimStart('?') } };
                var handler = OnHttpRequest;
                if (handler != null)
                {
                    handler(this, args);
                }
                // The reply is always an empty 200, sent once the handler returns. These args
                // carry no Response for the handler to fill, unlike Crestron's OnHttpRequestArgs.
                context.Response.Close();
            }
        }

        public void Close()
        {
            _listener.Close();
        }
    }
}
