/*
 * Sends HTTPS GET, POST and PUT requests through one Crestron HttpsClient that lives as long as
 * this object, so credentials, user agent and keep-alive set on it carry over between requests.
 * GET rewrites http URLs to https, refuses to start while another GET on the same instance is
 * running, and returns the body together with the response headers. POST and PUT share one routine
 * that copies the caller's headers onto the request and returns the body, or the status code as
 * text when the body is empty. Failures are logged and the methods return null instead of
 * throwing.
 */
using System;
using System.Text;
using System.Collections.Generic;

using Janus.Debug;

using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Net.Https;
using Crestron.SimplSharp.Net;

namespace Janus.Comms
{
    class HTTPSClient : HTTPClientBase
    {
        /// <summary>
        /// Every request on this instance uses this client, and settings written to it are not
        /// reset afterwards.
        /// </summary>
        private HttpsClient client = new HttpsClient();

        public override string DerivedGetRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders)
        {
            url = url.Replace("http://", "https://");
            string toRet = null;
            respHeaders = new Dictionary<string, string>();
            // The check and the set below are one atomic step, and the flag belongs to this
            // instance, whose client it guards.
            if (1 == System.Threading.Interlocked.Exchange(ref requestInProgress, 1))
            {
                myDebugger.PrintLine(String.Concat("Already doing a request, can't process ", url));
                return toRet;
            }
            try
            {
                client.HostVerification = true;
                client.PeerVerification = true;

                // Basic credentials go on the client only when both are set and the caller has not
                // supplied its own Authorization header.
                if (Username != null && Password != null && !headers.ContainsKey("Authorization"))
                {
                    client.UserName = this.Username;
                    client.Password = this.Password;
                }
                var request = new HttpsClientRequest();
                request.Url = new UrlParser(url);
                foreach (var h in headers)
                {
                    request.Header.AddHeader(new HttpsHeader(h.Key, h.Value));
                }
                HttpsClientResponse resp = client.Dispatch(request);
                foreach (HttpsHeader h in resp.Header)
                {
                    // If a header name appears more than once, the last value wins.
                    respHeaders[h.Name] = h.Value;
                }
                toRet = resp.ContentString;
            }
            catch (HttpsException e)
            {
                reportHttpsError("GET", url, e);
            }
            catch (Exception e)
            {
                myDebugger.PrintLine("Exception: " + e.ToString());
            }
            // Both catch blocks fall through to here, so a failed request still frees the instance
            // for the next GET, while the early return above leaves the running request's flag
            // alone.
            requestInProgress = 0;
            return toRet;
        }
        /// <summary>
        /// 0 while idle and 1 while a GET is running; only the GET path reads or writes it, so POST
        /// and PUT are not held back by it.
        /// </summary>
        int requestInProgress = 0;

        public override string PostRequest(string url, string postData)
        {
            return PostPutRequest("POST", url, postData, null);
        }
        public override string PostRequest(string url, string postData, Dictionary<string, string> headers)
        {
            return PostPutRequest("POST", url, postData, headers);
        }

        public override string PutRequest(string url, string postData)
        {
            return PostPutRequest("PUT", url, postData, null);
        }
        public override string PutRequest(string url, string postData, Dictionary<string, string> headers)
        {
            return PostPutRequest("PUT", url, postData, headers);
        }

        public override string PostPutRequest(string type, string url, string postData, Dictionary<string, string> headers)
        {
            string toRet = null;
            myDebugger.PrintLine("PostPutRequest : " + type + " to " + url);
            byte[] bodyAsBytes = System.Text.Encoding.ASCII.GetBytes(postData);
            try
            {
                var request = new HttpsClientRequest();

                UrlParser url_ref = new UrlParser(url);
                // Uses the same credential rule as GET, except that a null headers dictionary also
                // counts as having no Authorization header.
                if (Username != null && Password != null && (headers == null || !headers.ContainsKey("Authorization")))
                {
                    client.UserName = this.Username;
                    client.Password = this.Password;
                }

                if (null != headers)
                {
                    foreach (var h in headers)
                    {
                        // These keys also set client-wide properties, and those settings persist
                        // into later requests on this client. KeepAlive is a client setting, not a
                        // real header, so it is not sent on the wire.
                        if (h.Key == "User-Agent")
                            client.UserAgent = h.Value;
                        else if (h.Key == "Content-Type")
                            request.Header.ContentType = h.Value;
                        else if (h.Key == "KeepAlive")
                            client.KeepAlive = h.Value == "true";

                        if (h.Key != "KeepAlive")
                            request.Header.SetHeaderValue(h.Key, h.Value);
                    }
                }

                request.Header.AddHeader(new HttpsHeader("Content-Length", postData.Length.ToString()));
                request.ContentString = postData;

                if (type == "POST")
                {
                    request.RequestType = Crestron.SimplSharp.Net.Https.RequestType.Post;
                }
                else if (type == "PUT")
                {
                    request.RequestType = Crestron.SimplSharp.Net.Https.RequestType.Put;
                }
                request.Url = new UrlParser(url);
                client.HostVerification = true;
                client.PeerVerification = true;
                HttpsClientResponse response = client.Dispatch(request);
                toRet = response.ContentString;
                myDebugger.PrintLine("PostPutRequest : " + type + " to " + url + " toRet: " + toRet);

                // An empty body is replaced by the status code, e.g. a 204 reply with no content
                // returns "204", which lets callers tell an empty success apart from a failure,
                // which returns null.
                if (string.IsNullOrEmpty(toRet))
                {
                    toRet = response.Code.ToString();
                    myDebugger.PrintLine("PostPutRequest : " + type + " to " + url + " setting to code : " + toRet);

                }

            }
            catch (HttpsException e)
            {
                reportHttpsError("POST", url, e);
            }
            catch (Exception e)
            {
                myDebugger.PrintLine("Exception: " + e.ToString());
            }
            return toRet;
        }
    }
}
