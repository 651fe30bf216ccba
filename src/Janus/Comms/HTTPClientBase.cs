/*
 * Holds the shared logic for HTTP transports: derived classes supply the raw GET, POST and PUT
 * calls, and this base adds a session cookie, a digest-authentication retry, event raising and
 * error reporting. Initialise must run before any request, since it stores the credentials and
 * creates the debug printer that every method logs through. GetRequest sends the request via
 * DerivedGetRequest, then either answers a digest challenge by building an Authorization header
 * and calling itself once more, or stores a session_id from Set-Cookie that later GET requests
 * send as a Cookie. SendData maps raw bytes or an HTTPMsg onto these calls and raises
 * onReceivedFromNetwork with any non-empty reply as ASCII bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Net.Https;
using Crestron.SimplSharp.Cryptography;

namespace Janus.Comms
{
    abstract class HTTPClientBase : ExtendedCommsInterface
    {
        protected Janus.Debug.Printer myDebugger;


        #region Public methods

        public string DebugSystem { get { return myDebugger.Name; } }


        /// <summary>
        /// statusCode is the HTTP status, or -1 when the exception carried no response; in that
        /// case content holds the exception text instead of a body.
        /// </summary>
        public delegate void HttpErrorEventHandler(int statusCode, string content);

        // HttpErrorEvent called with response content if there is an error
        // in the communication with the HTTP server.
        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
        public event HttpErrorEventHandler onHttpError;

        // Passing null for userName or password means no authorisation is used in the request.
        //    i.e. if password is null - don't do authorisation
        public void Initialise(string userName, string password)
        {
            Initialise(userName, password, null);
        }

        public void Initialise(string contentType)
        {
            Initialise(null, null, contentType);
        }

        /// <summary>
        /// Re-initialising resets SessionId to null, which drops any session cookie learned
        /// earlier, and turns digest handling back on. A null user name or password leaves requests
        /// without client credentials, because the request methods set them only when both are
        /// non-null.
        /// </summary>
        public void Initialise(string userName, string password, string contentType)
        {
            this.Username = userName;
            this.Password = password;
            this.ContentType = contentType;
            this.AutomaticallyProcessDigest = true;
            this.SessionId = null;
            myDebugger = Janus.Debug.Manager.CreatePrinter(this);
        }

        public abstract string DerivedGetRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders);

        public abstract string PostRequest(string url, string postData);

        public abstract string PostRequest(string url, string postData, Dictionary<string, string> headers);

        public abstract string PutRequest(string url, string postData);

        public abstract string PutRequest(string url, string postData, Dictionary<string, string> headers);

        public abstract string PostPutRequest(string type, string url, string postData, Dictionary<string, string> headers);

        #endregion

        #region Private methods

        /// <summary>
        /// The response is the MD5 hex of HA1:nonce:nc:cnonce:qop:HA2. HA1 hashes
        /// user:realm:password, and HA2 hashes the fixed method GET with the URL path, so the
        /// header fits only GET requests. The uri field holds the absolute path alone, so any query
        /// string is left out of both HA2 and the header.
        /// </summary>
        protected Dictionary<string, string> GenerateDigestHeaders(string url, string realm,
                                                                    string nonce, string qop)
        {
            Uri uri = new Uri(url);
            string uri_path = uri.AbsolutePath;

            var md5 = MD5.Create();

            var ha1 = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Username + ":" + realm + ":" + Password));
            var ha2 = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("GET:" + uri_path));
            var cnonce = GenerateRandomNonce();
            // The nonce count is 00000001 on every call, and each call also draws a new cnonce.
            var nc = "00000001";
            var ResponseDigest = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(GetHexString(ha1) + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + GetHexString(ha2)));

            var response = GetHexString(ResponseDigest);

            Dictionary<string, string> headers = new Dictionary<string, string>();

            headers["Authorization"] = "Digest username=\"" + Username + "\"" +
                                   ",realm=\"" + realm + "\"" +
                                   ",nonce=\"" + nonce + "\"" +
                                   ",uri=\"" + uri_path + "\"" +
                                   ",qop=\"" + qop + "\"" +
                                   ",nc=" + nc +
                                   ",cnonce=\"" + cnonce + "\"" +
                                   ",response=\"" + response + "\"";

            // Additional headers required by Extron devices...
            headers["Xsess"] = "y";

            return headers;
        }

        /// <summary>
        /// Writes two lower-case hex digits per byte; for example, {0x0A, 0xFF} gives "0aff", which
        /// is the form the digest fields are built from.
        /// </summary>
        protected string GetHexString(byte[] ba)
        {
            System.Text.StringBuilder hex = new System.Text.StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// Random.Next is non-negative and is formatted as upper-case hex without padding, so 255
        /// gives "FF" and the length varies.
        /// </summary>
        protected string GenerateRandomNonce()
        {
            Random rand = new Random();
            return rand.Next().ToString("X");
        }

        #endregion


        #region Properties

        protected string Username { get; private set; }
        protected string Password { get; private set; }
        protected string ContentType { get; private set; }
        /// <summary>
        /// When false, GetRequest returns the first response as it is, with neither a digest retry
        /// nor session-cookie capture.
        /// </summary>
        public bool AutomaticallyProcessDigest { get; set; }
        /// <summary>
        /// While non-null, every GetRequest adds it as "Cookie: session_id=&lt;value&gt;"; only
        /// Initialise clears it.
        /// </summary>
        protected string SessionId { get; set; }

        #endregion


        #region Public ExtendedCommsInterface methods

        public string GetRequest(string url, Dictionary<string, string> headers)
        {
            Dictionary<string, string> respHeaders;
            return GetRequest(url, headers, out respHeaders);
        }

        /// <summary>
        /// The Cookie entry goes on a copy of the caller's headers, so the same dictionary can be
        /// passed again.
        /// </summary>
        public string GetRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders)
        {
            headers = null == headers ? new Dictionary<string, string>() : new Dictionary<string, string>(headers);
            // When a session id is set and the caller's headers already hold a Cookie key, Add
            // throws ArgumentException.
            if (null != SessionId)
                headers.Add("Cookie", "session_id=" + SessionId);

            myDebugger.PrintLine("To Fetch: " + url);

            if (headers.Count > 0)
            {
                myDebugger.PrintLine("Request headers:");
                foreach (KeyValuePair<string, string> kvp in headers)
                {
                    myDebugger.PrintLine("Key=" + kvp.Key + ", Value=" + (kvp.Key == "Authorization" || kvp.Key == "Cookie" ? "****" : kvp.Value));
                }
            }

            string response = DerivedGetRequest(url, headers, out respHeaders);

            if (AutomaticallyProcessDigest)
            {
                string dig, challenge;
                // A challenge is answered only when this request had no Authorization header. The
                // retry carries one, so it cannot recurse again. The retry sends only the digest
                // headers and not the caller's other headers, although SessionId is still added,
                // and its respHeaders replace this call's.
                if (respHeaders.ContainsKey("XWWW-Authenticate") && !headers.ContainsKey("Authorization"))
                {
                    if (respHeaders.ContainsKey("XWWW-Authenticate"))
                        dig = respHeaders["XWWW-Authenticate"];
                    else
                        dig = respHeaders["WWW-Authenticate"];

                    // Strips the scheme word so that the regex sees only the parameter list. For
                    // example, Digest realm="dev", nonce="abc", qop="auth" yields realm=dev,
                    // nonce=abc and qop=auth.
                    dig = dig.Replace("Digest ", "");
                    
                    // Reads each key=value or key="value" pair, so spaces after commas and a
                    // quoted value holding a comma or '=' are read whole. A missing realm, nonce
                    // or qop throws KeyNotFoundException.
                    Dictionary<string, string> parsedChallenge = Regex.Matches(dig, "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]*))").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value + m.Groups[3].Value);

                    Dictionary<string, string> digestHeaders = GenerateDigestHeaders(url, parsedChallenge["realm"],
                                                                      parsedChallenge["nonce"], parsedChallenge["qop"]);

                    return GetRequest(url, digestHeaders, out respHeaders);
                }
                else if (respHeaders.ContainsKey("Set-Cookie"))
                {
                    // Spaces are removed from each value, so "session_id=ab c" stores "abc". A
                    // cookie string that repeats a key, such as two Path attributes, makes
                    // ToDictionary throw ArgumentException.
                    challenge = respHeaders["Set-Cookie"];

                    // Splits "session_id=abc; Path=/" into keys "session_id" and " Path", each at
                    // its first '='. A cookie other than session_id leaves the session as it is.
                    Dictionary<string, string> parsed = challenge.Split(';').Select(value => value.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1].Replace(" ", "") : "");
                    string sessionId;
                    if (parsed.TryGetValue("session_id", out sessionId))
                    {
                        SessionId = sessionId;
                        myDebugger.PrintLine("Session cookie set");
                    }
                }
            }

            // Without a digest retry this is the first response, even after a new session id was
            // stored; the cookie only affects later calls.
            return response;
        }

        /// <summary>
        /// Only raises the status event and opens no connection; IsConnected reports true
        /// regardless of Connect or Disconnect.
        /// </summary>
        public void Connect()
        {
            var eventHandler = onConnectionStatusChanged;
            if (eventHandler != null)
            {
                eventHandler(true);
            }
        }

        public void Disconnect()
        {
            var eventHandler = onConnectionStatusChanged;
            if (eventHandler != null)
            {
                eventHandler(false);
            }
        }

        public bool IsConnected
        {
            get { return true; }
        }

        /**
         * The data argument is treated only as a url for a GET request. For other request
         * types use SendData(object data) where data is cast to HTTPMsg.
         */
        public void SendData(byte[] data)
        {
            // The bytes are read as an ASCII URL. A null or empty response, or no subscriber,
            // raises no event.
            string url = Encoding.ASCII.GetString(data, 0, data.Length);

            string response = GetRequest(url, null);

            if (response != null && response.Length > 0 && null != onReceivedFromNetwork)
            {
                onReceivedFromNetwork(Encoding.ASCII.GetBytes(response));
            }
        }

        /// <summary>
        /// Objects that are not an HTTPMsg, and methods other than exactly "POST", "PUT" or "GET",
        /// are ignored without any event.
        /// </summary>
        public void SendData(object data)
        {
            HTTPMsg msg = data as HTTPMsg;
            if (msg != null)
            {
                string response;
                switch (msg.Method)
                {
                    case "POST":
                        response = PostRequest(msg.Url, msg.Data, msg.Headers);
                        // For the plain-HTTP transport, a POST or PUT with an empty body still
                        // raises the event, carrying the status code text.
                        if (response != null && response.Length > 0 && null != onReceivedFromNetwork)
                            onReceivedFromNetwork(Encoding.ASCII.GetBytes(response));
                        break;
                    case "PUT":
                        response = PutRequest(msg.Url, msg.Data, msg.Headers);
                        if (response != null && response.Length > 0 && null != onReceivedFromNetwork)
                            onReceivedFromNetwork(Encoding.ASCII.GetBytes(response));
                        break;
                    case "GET":
                        response = GetRequest(msg.Url, msg.Headers);
                        if (response != null && response.Length > 0 && null != onReceivedFromNetwork)
                            onReceivedFromNetwork(Encoding.ASCII.GetBytes(response));
                        break;
                }
            }
        }

        #endregion ExtendedCommsInterface methods


        #region HTTP error handling

        /// <summary>
        /// An exception without a response is mapped to code -1, so the shared overload logs the
        /// exception text and passes it as content. Otherwise, the status code and response body
        /// are forwarded.
        /// </summary>
        protected void reportHttpError(string method, string url, HttpException httpe)
        {
            if (null == httpe.Response)
                reportHttpError(method, url, -1, null, httpe);
            else
                reportHttpError(method, url, httpe.Response.Code, httpe.Response.ContentString, httpe);
        }

        protected void reportHttpsError(string method, string url, HttpsException httpe)
        {
            if (null == httpe.Response)
                reportHttpError(method, url, -1, null, httpe);
            else
                reportHttpError(method, url, httpe.Response.Code, httpe.Response.ContentString, httpe);
        }

        /// <summary>
        /// onHttpError is raised before the closing log line, so if a handler throws, that line is
        /// skipped and the exception leaves the request method's catch block.
        /// </summary>
        private void reportHttpError(string method, string url, int code, string content, Exception e)
        {
            if (code < 0)
            {
                content = e.ToString();
                myDebugger.PrintLine("HTTP Exception: Null response sent: " + content);
            }
            else
            {
                myDebugger.PrintLine("HTTP " + code + " Exception: " + e);
            }
            if (null != onHttpError)
            {
                onHttpError(code, content);
            }
            myDebugger.PrintLine("...in response to: " + method + " " + url);
        }

        #endregion
    }
}
