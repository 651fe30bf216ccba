/*
 * xUnit tests that drive the Janus library against local fakes and loopback servers, and check the
 * results each component reports. Shared helpers pick a free port, capture console output, serve
 * canned HTTP answers and read raw HTTP heads off a TCP stream. FakeComms and ReplyHandler stand
 * in for the network and for a device protocol, so the MessageHandler queue can be stepped one
 * reply at a time. The WebSocket tests play the server side byte by byte on a TcpListener.
 * Parallel runs are turned off for the assembly because Printed swaps the process-wide
 * Console.Out, and a test running alongside would write into the capture.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AVSwitchSharp;
using Janus;
using Janus.Comms;
using Janus.Debug;
using Janus.Licensing;
using Janus.MessageHandler;
using VWProcessorSharp;
using Xunit;
using Socket = Janus.Comms.Socket;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VWProcessorSharp.Tests
{
    public class JanusTests
    {
        /// <summary>
        /// Binds the loopback address to port 0 so the operating system picks an unused port, reads
        /// that port and releases it for the caller to bind again.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>What the action prints on the console.</summary>
        internal static string Printed(Action action)
        {
            // Synchronized wraps the writer so that writes from several threads are serialised.
            // The finally block restores the real console even when the action throws.
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void ConsoleDebugCommandsStartAndStopPrinters()
        {
            var module = new VWProcessorCS();
            try
            {
                // Turning every printer on must announce the module's printer. After that printer
                // is switched off by name, enabling only the Manager printer must not repeat the
                // module's message.
                Assert.Contains("VWProcessorSharp.VWProcessorCS: Debugging has been enabled", Printed(() => module.ConsoleCommand("debug -all -on")));
                module.ConsoleCommand("debug -name VWProcessorSharp.VWProcessorCS -off");
                Assert.DoesNotContain("Debugging has been enabled", Printed(() => module.ConsoleCommand("debug -name Janus.Debug.Manager -on")));
            }
            finally
            {
                // Runs even when an assertion fails, so later tests do not start with debug output
                // switched on.
                module.ConsoleCommand("debug -all -off");
            }
            // The test expects Manager to reject the printer name "a name" with a
            // PrinterNameException.
            Assert.Throws<PrinterNameException>(() => Manager.CreatePrinter("a name", null));
        }

        /// <summary>
        /// Collects what the server passes to HandleResponse. The BlockingCollection lets the test
        /// thread wait, with a timeout, for a call made on the server's thread.
        /// </summary>
        class QueryRecorder : IServerRequestHandler
        {
            public BlockingCollection<string> Queries = new BlockingCollection<string>();

            public void HandleResponse(string response)
            {
                Queries.Add(response);
            }
        }

        [Fact]
        public void HttpServerHandsEachQueryStringToItsHandler()
        {
            int port = FreePort();
            var recorder = new QueryRecorder();
            var server = new HTTPServer();
            server.Initialise(port, recorder);
            using (var http = new System.Net.Http.HttpClient())
            {
                // Only the query string after '?' is expected at the handler; the "/status" path
                // is dropped.
                http.GetAsync("http://127.0.0.1:" + port + "/status?a=1&b=2").Result.EnsureSuccessStatusCode();
                string query;
                Assert.True(recorder.Queries.TryTake(out query, 5000));
                Assert.Equal("a=1&b=2", query);

                server.StopListener();
                // Once StopListener has run, nothing answers on the port, so the request must
                // fail.
                Assert.ThrowsAny<Exception>(() => http.GetAsync("http://127.0.0.1:" + port + "/?c=3").Result);
            }
        }

        static string Md5(string text)
        {
            // Lowercase hex MD5 of the UTF-8 bytes, which is the form HTTP digest authentication
            // uses.
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        /// <summary>An HTTP server on 127.0.0.1:port that answers each request with the body the function gives.</summary>
        static HttpListener Serve(int port, Func<HttpListenerContext, string> answer)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                // Requests are handled one after another on a single background task. GetContext
                // throws once the listener is closed, and that ends the loop.
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    byte[] bytes = Encoding.UTF8.GetBytes(answer(context));
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void HttpClientAnswersADigestChallengeOnceAndKeepsTheSessionCookie()
        {
            int port = FreePort();
            int digestAnswers = 0;
            HttpListener listener = Serve(port, context =>
            {
                string auth = context.Request.Headers["Authorization"] ?? "";
                string body = "challenged";
                // The exact match means the client must send only the session cookie: the theme
                // cookie set earlier must not go along with it.
                if (context.Request.Headers["Cookie"] == "session_id=abc=123")
                {
                    body = "in session";
                }
                else if (context.Request.Url.AbsolutePath == "/theme")
                {
                    body = "themed";
                    context.Response.Headers.Add("Set-Cookie", "theme=dark; Path=/");
                }
                else if (auth.StartsWith("Digest "))
                {
                    digestAnswers++;
                    // Splits the digest fields into name and value. Group 2 catches a quoted value
                    // and group 3 an unquoted one, and exactly one of them matches, so joining the
                    // two yields the value. A quoted realm such as "r, a=b", which holds a comma
                    // and an equals sign, stays whole.
                    var f = Regex.Matches(auth.Substring(7), "(\\w+)=(?:\"([^\"]*)\"|([^,]*))").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value + m.Groups[3].Value);
                    // Digest with qop=auth: MD5(HA1:nonce:nc:cnonce:auth:HA2), where HA1 =
                    // MD5(user:realm:password) and HA2 = MD5(method:uri). The test requires the
                    // uri "/data" even though the request carried "?x=1".
                    string expected = Md5(Md5("user:r, a=b:pass") + ":n:" + f["nc"] + ":" + f["cnonce"] + ":auth:" + Md5("GET:/data"));
                    body = f["response"] == expected && f["uri"] == "/data" ? "authorised" : "wrong digest";
                    // The cookie value itself contains '=', which checks that the client splits
                    // the cookie only at the first '='.
                    context.Response.Headers.Add("Set-Cookie", "session_id=abc=123; Path=/");
                }
                else
                {
                    context.Response.StatusCode = 401;
                    // The challenge sets realm "r, a=b", nonce "n" and qop "auth", and these feed
                    // the expected response above.
                    context.Response.Headers.Add("XWWW-Authenticate", "Digest realm=\"r, a=b\", nonce=\"n\", qop=\"auth\"");
                }
                return body;
            });
            try
            {
                var client = new HTTPClient();
                client.Initialise("user", "pass");
                // The first request gets a 200 and a theme cookie without any challenge.
                Assert.Equal("themed", client.GetRequest("http://127.0.0.1:" + port + "/theme", null));
                // The first attempt gets a 401. The client must retry once with a digest and
                // return the body of that second answer.
                Assert.Equal("authorised", client.GetRequest("http://127.0.0.1:" + port + "/data?x=1", null));
                Assert.Equal(1, digestAnswers);
                var headers = new Dictionary<string, string> { { "Accept", "text/plain" } };
                // The second and third requests must ride on the session cookie alone, so no new
                // challenge is met.
                Assert.Equal("in session", client.GetRequest("http://127.0.0.1:" + port + "/data", headers));
                Assert.Equal("in session", client.GetRequest("http://127.0.0.1:" + port + "/data", headers));
                // The caller's header dictionary must come back with its single entry, so the
                // client does not add its own headers to it.
                Assert.Single(headers);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void HttpClientReportsNoReplyAsMinusOne()
        {
            var client = new HTTPClient();
            client.Initialise(null, null);
            int code = 0;
            client.onHttpError += (status, content) => code = status;
            // Nothing listens on a fresh free port, so the connection is refused. The client
            // returns null and raises onHttpError with status -1.
            Assert.Null(client.GetRequest("http://127.0.0.1:" + FreePort() + "/", null));
            Assert.Equal(-1, code);
        }

        class FakeComms : CommsInterface
        {
            public List<string> Sent = new List<string>();
            public int Connects;
            public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
            public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

            public void Connect() { Connects++; onConnectionStatusChanged(true); }
            public void Disconnect() { }
            public bool IsConnected { get { return true; } }
            public void SendData(byte[] data) { lock (Sent) Sent.Add(Encoding.UTF8.GetString(data)); }
            public void Reply() { onReceivedFromNetwork(Encoding.UTF8.GetBytes("ok")); }
            public void Drop() { onConnectionStatusChanged(false); }
        }

        class ReplyHandler : MessageHandler
        {
            public ReplyHandler()
            {
                // Short timeouts keep the timed tests below quick: echo resends after 100 and
                // reconnects after 200.
                ECHO_CHAR_CONNECTION_TIMEOUT = 100;
                DEFERRED_CONNECT_TIME = 200;
            }

            protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
            {
                more = false;
                async = false;
                // Empty input yields null. Any other input counts as the reply to the message in
                // flight and lets the queue send the next one.
                if (string.IsNullOrEmpty(inputBuffer))
                    return null;
                NetworkResponseReceived();
                return "";
            }
        }

        [Fact]
        public void QueueReplacesTaggedMessagesAndOrdersByPriority()
        {
            var comms = new FakeComms();
            var handler = new ReplyHandler();
            handler.Initialize(comms);
            handler.OpenComms();
            // The link is already up and the queue is empty, so this message goes out at once.
            handler.AddMessage(new MessageItem("in flight", "a", 10000));
            handler.AddMessage(new MessageItem("old volume", "volume", BlockTagsType.SINGLE, 10000));
            handler.AddMessage(new MessageItem("low", "b", 10000));
            // Same tag with BlockTagsType.SINGLE: "old volume" is dropped, and the sends show "new
            // volume" after "low", not in the old one's place.
            handler.AddMessage(new MessageItem("new volume", "volume", BlockTagsType.SINGLE, 10000));
            // Priority 5 places "urgent" ahead of the earlier queued messages.
            handler.AddMessage(new MessageItem("urgent", "c", 10000) { Priority = 5 });
            // Each reply releases one queued send. Three replies send the three queued messages,
            // and the fourth answers "new volume" with nothing left to send.
            for (int i = 0; i < 4; i++)
                comms.Reply();
            Assert.Equal(new[] { "in flight", "urgent", "low", "new volume" }, comms.Sent);
        }

        [Fact]
        public void QueueMovesOnWhenAMessageExpectingNoReplyTimesOut()
        {
            var comms = new FakeComms();
            var handler = new ReplyHandler();
            handler.Initialize(comms);
            handler.OpenComms();
            // EXPECT_NO_RESPONSE with the short 100 value: no reply ever comes, so the queue must
            // move on to "next" by itself.
            handler.AddMessage(new MessageItem("subscribe", "s", 100, MessageHandler.EXPECT_NO_RESPONSE));
            handler.AddMessage(new MessageItem("next", "n", 10000));
            // Polls for up to 50 × 100 = 5000 before checking, since the send happens on a timer
            // thread.
            for (int i = 0; i < 50 && comms.Sent.Count < 2; i++)
                Thread.Sleep(100);
            Assert.Equal(new[] { "subscribe", "next" }, comms.Sent);
        }

        [Fact]
        public void SpacedCharactersAreResentUntilEchoed()
        {
            var comms = new FakeComms();
            var handler = new ReplyHandler();
            // With these Initialize flags, "ab" goes out one character at a time, and each
            // character must be echoed before the next.
            handler.Initialize(comms, true, true);
            handler.OpenComms();
            handler.AddMessage(new MessageItem("ab", "spaced", 10000));
            // With no echo, "a" is sent again after ECHO_CHAR_CONNECTION_TIMEOUT, so waiting for a
            // second send also proves the resend.
            for (int i = 0; i < 50 && comms.Sent.Count < 2; i++)
                Thread.Sleep(100);
            // The echo must release "b" before Reply returns, because the assertion below checks
            // straight away.
            comms.Reply();
            lock (comms.Sent)
            {
                Assert.Equal(new[] { "a", "a" }, comms.Sent.Take(2));
                Assert.Contains("b", comms.Sent);
            }
        }

        [Fact]
        public void ClosingCommsCancelsAPendingReconnect()
        {
            var comms = new FakeComms();
            var handler = new ReplyHandler();
            handler.Initialize(comms);
            handler.OpenComms();
            // The drop schedules a reconnect after DEFERRED_CONNECT_TIME (200). CloseComms must
            // cancel it, so 600 later Connect has still been called only once.
            comms.Drop();
            handler.CloseComms();
            Thread.Sleep(600);
            Assert.Equal(1, comms.Connects);
            // Opening again connects at once rather than waiting out the deferral.
            handler.OpenComms();
            Assert.Equal(2, comms.Connects);
        }

        static byte[] ReadUntilBlankLine(NetworkStream stream)
        {
            var head = new List<byte>();
            // Reads one byte at a time, so nothing past the blank line that ends the HTTP head is
            // consumed, and any frame bytes behind it stay on the stream.
            while (!Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n"))
                head.Add((byte)stream.ReadByte());
            return head.ToArray();
        }

        [Fact]
        public void WebSocketFramesAreJoinedSplitAndPingsAnswered()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var ws = new WebSocket();
            var messages = new BlockingCollection<string>();
            var connected = new ManualResetEventSlim();
            ws.onReceivedFromNetwork += data => messages.Add(Encoding.UTF8.GetString(data));
            ws.onConnectionStatusChanged += up => { if (up) connected.Set(); };
            var sent = new BlockingCollection<int>();
            ws.DataTX += (socket, count) => sent.Add(count);
            ws.ConnectTo("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "/ws/v1/");
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                NetworkStream stream = peer.GetStream();
                Assert.StartsWith("GET /ws/v1/ HTTP/1.1", Encoding.ASCII.GetString(ReadUntilBlankLine(stream)));
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\n\r\n"));
                Assert.True(connected.Wait(5000));
                string message;

                // WebSocket server frames are unmasked. 0x01 is a text frame with FIN clear and
                // 0x80 a continuation frame with FIN set, so the two parts must be joined into
                // "hello".
                stream.Write(new byte[] { 0x01, 3, (byte)'h', (byte)'e', (byte)'l' });
                stream.Write(new byte[] { 0x80, 2, (byte)'l', (byte)'o' });
                Assert.True(messages.TryTake(out message, 5000));
                Assert.Equal("hello", message);

                // Length 126 means a 16-bit big-endian length follows: 0, 200 gives 200 bytes.
                stream.Write(new byte[] { 0x81, 126, 0, 200 }.Concat(Enumerable.Repeat((byte)'x', 200)).ToArray());
                Assert.True(messages.TryTake(out message, 5000));
                Assert.Equal(new string('x', 200), message);

                // Two complete frames in one write must come out as two separate messages.
                stream.Write(new byte[] { 0x81, 1, (byte)'a', 0x81, 1, (byte)'b' });
                Assert.True(messages.TryTake(out message, 5000));
                Assert.Equal("a", message);
                Assert.True(messages.TryTake(out message, 5000));
                Assert.Equal("b", message);

                // 0x89 is a ping with no payload, and the answer must start with 0x8A (pong, FIN
                // set).
                stream.Write(new byte[] { 0x89, 0 });
                stream.ReadTimeout = 5000;
                Assert.Equal(0x8A, stream.ReadByte());
                int count;
                Assert.True(sent.TryTake(out count, 5000));
                // A client frame is always masked. The pong is 2 header bytes plus a 4-byte mask
                // and no payload, which makes 6. One byte has been read already, so 5 remain.
                Assert.Equal(6, count);
                stream.ReadExactly(new byte[5]);

                ws.SendData(Encoding.ASCII.GetBytes(new string('y', 70000)));
                var header = new byte[14];
                stream.ReadExactly(header);
                // 70000 is over 65535, so the length byte is 127 with the mask bit set (0xFF),
                // followed by a 64-bit length: 0x00011170 = 70000. The mask key fills bytes 10 to
                // 13.
                Assert.Equal(new byte[] { 0x81, 0xFF, 0, 0, 0, 0, 0, 1, 0x11, 0x70 }, header.Take(10));
                var payload = new byte[70000];
                stream.ReadExactly(payload);
                // Unmasks the payload by XOR with mask byte i mod 4.
                Assert.Equal(new string('y', 70000), new string(payload.Select((b, i) => (char)(b ^ header[10 + i % 4])).ToArray()));
            }
            listener.Stop();
        }

        [Fact]
        public void WebSocketWithNoStatusListenerConnectsAgainCleanly()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var ws = new WebSocket();
            var messages = new BlockingCollection<string>();
            var states = new BlockingCollection<Socket.J_SocketStatus>();
            ws.onReceivedFromNetwork += data => messages.Add(Encoding.UTF8.GetString(data));
            // Only SocketStatusChange is subscribed here; onConnectionStatusChanged has no
            // handler.
            ws.SocketStatusChange += (socket, state) => states.Add(state);
            // Takes status changes until DISCONNECTED arrives, waiting up to 5000 for each, and
            // fails if one does not come.
            Action disconnected = () =>
            {
                Socket.J_SocketStatus state;
                do Assert.True(states.TryTake(out state, 5000)); while (state != Socket.J_SocketStatus.DISCONNECTED);
            };
            string message;

            // A refused upgrade closes the link.
            ws.ConnectTo("127.0.0.1", port, "/ws/v1/");
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                NetworkStream stream = peer.GetStream();
                ReadUntilBlankLine(stream);
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\n\r\n"));
                stream.ReadTimeout = 5000;
                // ReadByte returns -1 only when the client has closed its end after the refusal.
                Assert.Equal(-1, stream.ReadByte());
            }
            disconnected();

            // The link drops before any answer.
            ws.ConnectTo("127.0.0.1", port, "/ws/v1/");
            using (TcpClient peer = listener.AcceptTcpClient())
                ReadUntilBlankLine(peer.GetStream());
            disconnected();

            // The first frame comes in the same read as the upgrade; then the link drops, and again.
            foreach (string text in new[] { "a", "b" })
            {
                ws.ConnectTo("127.0.0.1", port, "/ws/v1/");
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    NetworkStream stream = peer.GetStream();
                    ReadUntilBlankLine(stream);
                    stream.Write(Encoding.Latin1.GetBytes("HTTP/1.1 101 Switching Protocols\r\n\r\n\u0081\u0001" + text));
                    Assert.True(messages.TryTake(out message, 5000));
                    Assert.Equal(text, message);
                    // The frame must be delivered exactly once. The loop runs twice so that a
                    // reconnect after a drop is checked more than once.
                    Assert.False(messages.TryTake(out message, 500));
                }
                disconnected();
            }
            listener.Stop();
        }

        [Fact]
        public void SocketsThatNeverConnectedSendNothingAndDisconnectQuietly()
        {
            // None of these sockets is connected. Each send must raise DataTX with a count of 0,
            // and Disconnect must raise nothing more.
            foreach (Socket socket in new Socket[] { new TCPSocketClient(), new SSLSocketClient(), new UDP() })
            {
                var sent = new List<int>();
                socket.DataTX += (s, count) => sent.Add(count);
                socket.SendData(new byte[] { 1 });
                socket.SendDataASync(new byte[] { 1 });
                socket.Disconnect();
                Assert.Equal(new[] { 0, 0 }, sent);
            }
        }

        /// <summary>
        /// A UPnP device description that lacks manufacturer, modelDescription and modelNumber, and
        /// has an empty serialNumber.
        /// </summary>
        const string DeviceDescription = @"<?xml version=""1.0""?>
<root xmlns=""urn:schemas-upnp-org:device-1-0"">
  <specVersion><major>1</major><minor>0</minor></specVersion>
  <device>
    <deviceType>urn:schemas-upnp-org:device:Basic:1</deviceType>
    <friendlyName>Basic 108 ()</friendlyName>
    <modelName>Basic 108</modelName>
    <serialNumber/>
    <UDN>uuid:00.00.90.12.22.ee</UDN>
  </device>
</root>";

        [Fact]
        public void XmlElementReadsTheUpnpDescription()
        {
            Janus.Xml.Element device = Janus.Xml.Element.Parse(DeviceDescription).GetElement("device");
            Assert.Equal("Basic 108 ()", device.GetElement("friendlyName").GetValueAsString());
            Assert.Equal("uuid:00.00.90.12.22.ee", device.GetElement("UDN").GetValueAsString());
            // An empty element reads as an empty string, while a missing element throws.
            Assert.Equal("", device.GetElement("serialNumber").GetValueAsString());
            Assert.ThrowsAny<Exception>(() => device.GetElement("manufacturer"));
        }

        [Fact]
        public void UpnpResponsesRaiseOnlyFullyDescribedDevices()
        {
            int port = FreePort();
            // The full copy adds the manufacturer, manufacturerURL, modelDescription and
            // modelNumber elements just before modelName.
            string full = DeviceDescription.Replace("<modelName>", "<manufacturer>Maker</manufacturer><manufacturerURL>http://maker.example</manufacturerURL>" +
                "<modelDescription>Processor</modelDescription><modelNumber>2</modelNumber><modelName>");
            HttpListener listener = Serve(port, context => context.Request.Url.AbsolutePath == "/full.xml" ? full : DeviceDescription);
            try
            {
                var discoverer = new Janus.Discovery.UpnpDiscoverer();
                var found = new List<Janus.Discovery.UpnpDevice>();
                discoverer.DeviceDiscovered += (d, device) => found.Add(device);
                // Reflection feeds a fake SSDP reply straight to the private DataReceive, so no
                // multicast traffic is needed. The discoverer fetches the LOCATION URL, and the
                // checks run as soon as the calls return.
                MethodInfo dataReceive = typeof(Janus.Discovery.UpnpDiscoverer).GetMethod("DataReceive", BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (string file in new[] { "part.xml", "full.xml" })
                    dataReceive.Invoke(discoverer, new object[] { null, Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nLOCATION: http://127.0.0.1:" + port + "/" + file + "\r\n\r\n") });
                // Only the description with every field raises DeviceDiscovered. The device's Ip
                // is the host taken from LOCATION.
                Assert.Equal("Maker", Assert.Single(found).Manufacturer);
                Assert.Equal("127.0.0.1", found[0].Ip);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void MacAddressesNeedTwelveHexDigits()
        {
            // Surrounding spaces, mixed ':' and '-' separators and mixed case are accepted,
            // provided there are twelve hex digits.
            Assert.True(Validation.ValidateMacAddress(" 00:1a-2B:3c:4d:5e "));
            Assert.False(Validation.ValidateMacAddress("00:1a:2b:3c:4d"));
            Assert.False(Validation.ValidateMacAddress("00:1a:2b:3c:4d:5g"));
            Assert.False(Validation.ValidateMacAddress(null));
        }

        [Fact]
        public void BooleanParseOrNullTakesOnlyTrueOrFalse()
        {
            // Case is ignored, but the text is not trimmed: " true" and null both give null.
            Assert.True(Janus.Utils.Boolean.ParseOrNull("TRUE"));
            Assert.False(Janus.Utils.Boolean.ParseOrNull("false"));
            Assert.Null(Janus.Utils.Boolean.ParseOrNull(" true"));
            Assert.Null(Janus.Utils.Boolean.ParseOrNull(null));
        }

        [Fact]
        public void UtilityBytesAreLittleEndian()
        {
            // Little-endian: the low byte 0x34 comes first. Any input that is not exactly 2 bytes
            // long, such as 3 bytes, reads as 0.
            Assert.Equal(new byte[] { 0x34, 0x12 }, Utility.UInt16ToFormattedString(0x1234));
            Assert.Equal(0x1234, Utility.FormattedBytesToUInt16(Utility.UInt16ToFormattedString(0x1234)));
            Assert.Equal(0, Utility.FormattedBytesToUInt16(new byte[] { 1, 2, 3 }));
            // From index 2 to the end gives { 3 }. A start of 2 with length 2 runs past the 3-byte
            // array and throws.
            Assert.Equal(new byte[] { 3 }, Utility.ByteSubstring(new byte[] { 1, 2, 3 }, 2));
            Assert.ThrowsAny<ArgumentException>(() => Utility.ByteSubstring(new byte[] { 1, 2, 3 }, 2, 2));
        }
    }
}
