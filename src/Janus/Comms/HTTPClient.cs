/*
 * Sends GET, POST and PUT requests over plain HTTP and returns the response body as a string,
 * serving the base class's shared request flow. The base class's GetRequest calls
 * DerivedGetRequest and reads the response headers it fills to drive digest and session-cookie
 * handling, and the four Post/Put overloads all funnel into PostPutRequest. Both request paths
 * build a fresh client per call, apply the stored credentials unless the caller already supplies
 * an Authorization header, and dispose the client in finally. An HttpException goes to
 * reportHttpError, which may raise onHttpError; any other exception is only logged, and the caller
 * receives null in both cases.
 */
using System.Collections.Generic;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Net.Https;
using Crestron.SimplSharp.Net;
using System.Text;

namespace Janus.Comms
{
    /// <summary>
    /// Plain-HTTP transport. Each request uses a new HttpClient, disposed when the request ends.
    /// Failures are logged and return null instead of throwing.
    /// </summary>
    class HTTPClient : HTTPClientBase
    {
        /// <summary>
        /// Returns the body, or null when Dispatch returns null or anything throws. respHeaders is
        /// assigned before the try, so it is never null: it is empty on failure, and GetRequest can
        /// call ContainsKey on it without a check.
        /// </summary>
        public override string DerivedGetRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders)
        {
            string result = null;
            respHeaders = new Dictionary<string, string>();
            HttpClient client = null;

            try
            {
                client = new HttpClient();

                // Client credentials are set only when both Username and Password are non-null and
                // the caller passed no Authorization header. This keeps the digest Authorization
                // header built by GenerateDigestHeaders from being combined with client
                // credentials on the retry.
                if (null != Username && null != Password && (null == headers || !headers.ContainsKey("Authorization")))
                {
                    client.UserName = Username;
                    client.Password = Password;
                }

                HttpClientRequest request = new HttpClientRequest();
                request.Url = new UrlParser(url);

                myDebugger.PrintLine("DerivedGetRequest - Parsed URL = " + request.Url);

                if (null == headers)
                    myDebugger.PrintLine("Headers are null");
                else
                {
                    myDebugger.PrintLine("Request headers:");
                    foreach (KeyValuePair<string, string> kvp in headers)
                    {
                        // Only the exact string "true" turns keep-alive on; "True", "1" or any
                        // other value turns it off.
                        if (kvp.Key == "KeepAlive")
                        {
                            client.KeepAlive = kvp.Value == "true";
                        }
                        else
                        {
                            request.Header.AddHeader(new HttpHeader(kvp.Key, kvp.Value));
                        }
                        // Authorization and Cookie values are masked because they carry
                        // credentials or the session id.
                        myDebugger.PrintLine(kvp.Key + ": " + (kvp.Key == "Authorization" || kvp.Key == "Cookie" ? "****" : kvp.Value));
                    }
                }

                HttpClientResponse response = client.Dispatch(request);
                if (null != response)
                {
                    if (null == response.Header)
                        myDebugger.PrintLine("Response has no headers");
                    else
                    {
                        myDebugger.PrintLine("Response headers:");
                        foreach (HttpHeader hdr in response.Header)
                        {
                            // A repeated header name keeps only its last value, because the
                            // dictionary entry is overwritten. With several Set-Cookie headers,
                            // only the last one reaches the session-cookie parsing in GetRequest.
                            respHeaders[hdr.Name] = hdr.Value;
                            myDebugger.PrintLine(hdr.Name + ": " + (hdr.Name == "Set-Cookie" ? "****" : hdr.Value));
                        }
                    }

                    result = response.ContentString;
                }
            }
            catch (HttpException e)
            {
                reportHttpError("GET", url, e);
            }
            catch (System.Exception e)
            {
                myDebugger.PrintLine("Exception: " + e);
            }
            finally
            {
                if (null != client)
                    client.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Each of the four Post/Put overloads only chooses the method name, and passes null when
        /// no headers are given.
        /// </summary>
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
            string result = null;

            myDebugger.PrintLine("To Fetch: " + url);

            byte[] formContent = System.Text.Encoding.ASCII.GetBytes(postData);
            HttpClient client = null;

            try
            {
                HttpClientRequest request = new HttpClientRequest();

                client = new HttpClient();

                var urlParsed = new UrlParser(url);

                myDebugger.PrintLine("PostRequest url=" + url);
                myDebugger.PrintLine("PostRequest postData=" + postData);

                if (null != Username && null != Password && (null == headers || !headers.ContainsKey("Authorization")))
                {
                    client.UserName = Username;
                    client.Password = Password;
                }
                if (null != headers)
                {
                    foreach (KeyValuePair<string, string> kvp in headers)
                    {
                        // Key matching is exact and case-sensitive. A key written "content-type"
                        // is therefore only sent as a raw header and does not set
                        // request.Header.ContentType.
                        if (kvp.Key == "User-Agent")
                            client.UserAgent = kvp.Value;
                        else if (kvp.Key == "Content-Type")
                            request.Header.ContentType = kvp.Value;
                        else if (kvp.Key == "KeepAlive")
                            client.KeepAlive = kvp.Value == "true";
                        // Every other key is also set as a raw header, including User-Agent. As on
                        // the GET path, KeepAlive is a client setting and not sent on the wire.
                        if (kvp.Key != "KeepAlive")
                            request.Header.SetHeaderValue(kvp.Key, kvp.Value);
                    }
                }

                // Method names are matched exactly; any other type string leaves the request's
                // default RequestType in place.
                if (type == "POST")
                {
                    request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Post;
                }
                else if (type == "PUT")
                {
                    request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Put;
                }

                request.ContentString = postData;
                request.Url = new UrlParser(url);
                HttpClientResponse response = client.Dispatch(request);

                myDebugger.PrintLine(response.ContentString);
                result = response.ContentString;
                // An empty body is replaced by the status code as text. For example, a PUT
                // answered with an empty 204 returns "204", so callers still receive a non-empty
                // reply.
                if(string.IsNullOrEmpty(result))
                {
                    result = response.Code.ToString();
                }
            }
            catch (HttpException e)
            {
                reportHttpError(type, url, e);
            }
            catch (System.Exception e)
            {
                myDebugger.PrintLine("Exception: " + e);
            }
            finally
            {
                // The client is disposed when Dispatch throws too.
                if (null != client)
                    client.Dispose();
            }

            myDebugger.PrintLine("Got response: " + result);

            return result;
        }
    }
}
