// Stand-in for the video wall processor (a device, which is not rebuilt): it serves the REST calls that
// VWProcessorSharp makes under /api/v1/ and pushes CANVAS and WINDOW events on the /ws/v1/ WebSocket, on
// 127.0.0.1 only. It reads HTTP itself, as the module sends Transfer-Encoding: identity with a
// Content-Length body and a hand-made WebSocket upgrade. State comes from a JSON file and is kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VWDevice
{
    public class Device
    {
        private readonly JObject _state;
        private readonly X509Certificate2 _certificate;
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly List<Subscriber> _subscribers = new List<Subscriber>();
        private readonly List<Stream> _open = new List<Stream>();

        /// <summary>One line for each request served.</summary>
        public event Action<string> RequestServed;

        public Device(string stateFile, string certFile, string keyFile)
        {
            _state = JObject.Parse(File.ReadAllText(stateFile));
            using (var pem = X509Certificate2.CreateFromPemFile(certFile, keyFile))
            {
                _certificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
            }
        }

        /// <summary>Listens on 127.0.0.1: plain on httpPort, TLS on httpsPort.</summary>
        public void Start(int httpPort = 80, int httpsPort = 443)
        {
            Listen(httpPort, false);
            Listen(httpsPort, true);
        }

        /// <summary>Stops listening and drops every open connection.</summary>
        public void Stop()
        {
            lock (_listeners)
            {
                _listeners.ForEach(l => l.Stop());
                _listeners.Clear();
            }
            lock (_open)
            {
                _open.ForEach(s => s.Dispose());
                _open.Clear();
            }
            lock (_subscribers) _subscribers.Clear();
        }

        /// <summary>A copy of one entry's value ("canvases", 1 gives Canvas1's), for a reader outside.</summary>
        public JObject Value(string collection, int number)
        {
            lock (_state) return (JObject)Find(collection, number.ToString())["value"].DeepClone();
        }

        private void Listen(int port, bool secure)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            lock (_listeners) _listeners.Add(listener);
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    new Thread(() => Serve(client, secure)) { IsBackground = true }.Start();
                }
            });
        }

        private void Serve(TcpClient client, bool secure)
        {
            Stream network = client.GetStream();
            Stream stream = network;
            lock (_open) _open.Add(network);
            try
            {
                if (secure)
                {
                    var ssl = new SslStream(stream);
                    ssl.AuthenticateAsServer(_certificate);
                    stream = ssl;
                }
                var reader = new BufferedStream(stream);
                while (true)
                {
                    string head = ReadHead(reader);
                    if (head == null) return;
                    string[] lines = head.Split("\r\n");
                    string[] start = lines[0].Split(' ');
                    var headers = lines.Skip(1).Where(l => l.Contains(':')).GroupBy(l => l.Substring(0, l.IndexOf(':')).Trim().ToLowerInvariant())
                        .ToDictionary(g => g.Key, g => g.First().Substring(g.First().IndexOf(':') + 1).Trim());
                    int length = headers.ContainsKey("content-length") ? int.Parse(headers["content-length"]) : 0;
                    byte[] body = new byte[length];
                    for (int read = 0; read < length; )
                    {
                        int n = reader.Read(body, read, length - read);
                        if (n <= 0) return;
                        read += n;
                    }
                    string text = Encoding.UTF8.GetString(body);
                    string user = "";
                    if (headers.ContainsKey("authorization") && headers["authorization"].StartsWith("Basic "))
                        user = " user=" + Encoding.UTF8.GetString(Convert.FromBase64String(headers["authorization"].Substring(6))).Split(':')[0];
                    string line = start[0] + " " + start[1] + (text.Length > 0 ? " " + text : "") + user;

                    if (headers.ContainsKey("upgrade") && headers["upgrade"].ToLowerInvariant() == "websocket")
                    {
                        Served(line);
                        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(
                            headers["sec-websocket-key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                        Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                        WebSocket(reader, stream);
                        return;
                    }
                    int code;
                    string reply = Handle(start[0], start[1], text, out code);
                    Served(line);
                    byte[] replyBytes = Encoding.UTF8.GetBytes(reply);
                    Write(stream, "HTTP/1.1 " + code + " " + (code == 200 ? "OK" : code == 404 ? "Not Found" : "Bad Request") +
                        "\r\nContent-Type: application/json\r\nContent-Length: " + replyBytes.Length + "\r\n\r\n" + reply);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (_open) _open.Remove(network);
                stream.Dispose();
                client.Dispose();
            }
        }

        private void Served(string line)
        {
            var handler = RequestServed;
            if (handler != null) handler(line);
        }

        private static string ReadHead(Stream reader)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = reader.ReadByte();
                if (b < 0) return null;
                head.Append((char)b);
            }
            return head.ToString();
        }

        private static void Write(Stream stream, string text)
        {
            Write(stream, Encoding.UTF8.GetBytes(text));
        }

        private static void Write(Stream stream, byte[] data)
        {
            lock (stream)
            {
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }

        private JObject Find(string collection, string id)
        {
            Match number = Regex.Match(id, @"(\d+)$");
            return _state[collection].Children<JObject>().FirstOrDefault(e =>
                number.Success && Regex.Match((string)e["id"], @"(\d+)$").Value == int.Parse(number.Value).ToString());
        }

        /// <summary>Answers one REST call; any event it causes is pushed to the subscribers.</summary>
        private string Handle(string method, string path, string body, out int code)
        {
            code = 200;
            string[] parts = path.Split('?')[0].Trim('/').Split('/');
            if (parts.Length < 4 || parts[0] != "api" || parts[1] != "v1")
            {
                code = 404;
                return "{}";
            }
            string area = parts[2] + "/" + parts[3];
            string id = parts.Length > 4 ? parts[4] : null;
            JObject events = null;
            lock (_state)
            {
                if (area == "system/constraints" && method == "GET")
                    return "{\"MaxWindows\":16,\"MaxCanvases\":4,\"MaxStoryboards\":64}";
                if (area != "routing/storyboards" && area != "routing/windows" && area != "routing/canvases")
                {
                    code = 404;
                    return "{}";
                }
                string collection = parts[3];
                if (id == null && method == "GET")
                    return _state[collection].ToString(Newtonsoft.Json.Formatting.None);
                JObject entry = id == null ? null : Find(collection, id);
                if (entry == null)
                {
                    code = 404;
                    return "{}";
                }
                JObject value = (JObject)entry["value"];
                if (method == "GET" && parts.Length == 5)
                    return entry.ToString(Newtonsoft.Json.Formatting.None);
                if (method == "POST" && collection == "storyboards" && parts.Length == 6 && parts[5] == "Take")
                {
                    JObject canvas = Find("canvases", (string)value["Canvas"] ?? "");
                    if (canvas == null)
                    {
                        code = 404;
                        return "{}";
                    }
                    canvas["value"]["StbdCurrent"] = "Stbd" + Regex.Match((string)entry["id"], @"(\d+)$").Value;
                    events = CanvasEvent(canvas, "StbdCurrent", (string)canvas["value"]["StbdCurrent"]);
                }
                else if (method == "PUT" && parts.Length == 5)
                {
                    JObject change;
                    try { change = JObject.Parse(body); }
                    catch (Exception) { code = 400; return "{}"; }
                    foreach (var property in change.Properties())
                    {
                        if (value[property.Name] == null || value[property.Name].Type != property.Value.Type)
                        {
                            code = 400;
                            return "{}";
                        }
                    }
                    foreach (var property in change.Properties())
                    {
                        value[property.Name] = property.Value;
                        if (collection == "windows" && property.Name == "Input")
                            events = Event("WINDOW", "INPUT", new JObject { ["window"] = entry["id"], ["input"] = property.Value });
                        else if (collection == "canvases" && property.Name == "AudioMute")
                            events = CanvasEvent(entry, "AudioMute", (bool)property.Value ? "On" : "Off");
                        else if (collection == "canvases" && property.Name == "AudioVolume")
                            events = CanvasEvent(entry, "AudioVolume", property.Value.ToString());
                    }
                }
                else
                {
                    code = 400;
                    return "{}";
                }
            }
            if (events != null)
                Push((string)events["category"], events.ToString(Newtonsoft.Json.Formatting.None));
            return "";
        }

        private static JObject CanvasEvent(JObject canvas, string property, string value)
        {
            return Event("CANVAS", property.ToUpperInvariant(), new JObject
            {
                ["canvas"] = canvas["id"],
                ["propertyName"] = property,
                ["value"] = value,
                ["stbd"] = canvas["value"]["StbdCurrent"]
            });
        }

        private static JObject Event(string category, string name, JObject data)
        {
            return new JObject { ["category"] = category, ["event"] = name, ["data"] = data };
        }

        private class Subscriber
        {
            public Stream Stream;
            public HashSet<string> Categories = new HashSet<string>();
        }

        private void Push(string category, string message)
        {
            List<Subscriber> to;
            lock (_subscribers) to = _subscribers.Where(s => s.Categories.Contains(category)).ToList();
            foreach (var subscriber in to)
            {
                try { Write(subscriber.Stream, Frame(0x1, Encoding.UTF8.GetBytes(message))); }
                catch (Exception) { }
            }
        }

        /// <summary>A final, unmasked frame.</summary>
        private static byte[] Frame(int opcode, byte[] payload)
        {
            var frame = new List<byte> { (byte)(0x80 | opcode) };
            if (payload.Length < 126)
                frame.Add((byte)payload.Length);
            else if (payload.Length <= 0xFFFF)
                frame.AddRange(new byte[] { 126, (byte)(payload.Length >> 8), (byte)payload.Length });
            else
            {
                frame.Add(127);
                for (int shift = 56; shift >= 0; shift -= 8) frame.Add((byte)((long)payload.Length >> shift));
            }
            frame.AddRange(payload);
            return frame.ToArray();
        }

        /// <summary>Reads the client's masked frames: subscriptions, pings and the close.</summary>
        private void WebSocket(Stream reader, Stream stream)
        {
            var subscriber = new Subscriber { Stream = stream };
            lock (_subscribers) _subscribers.Add(subscriber);
            try
            {
                var message = new List<byte>();
                while (true)
                {
                    byte[] head = ReadExactly(reader, 2);
                    if (head == null) return;
                    long length = head[1] & 0x7F;
                    if (length >= 126)
                    {
                        byte[] extended = ReadExactly(reader, length == 126 ? 2 : 8);
                        if (extended == null) return;
                        length = extended.Aggregate(0L, (total, b) => (total << 8) | b);
                    }
                    byte[] mask = (head[1] & 0x80) != 0 ? ReadExactly(reader, 4) : null;
                    byte[] payload = ReadExactly(reader, (int)length);
                    if (payload == null) return;
                    for (int i = 0; mask != null && i < payload.Length; i++) payload[i] ^= mask[i % 4];
                    int opcode = head[0] & 0x0F;
                    if (opcode == 0x8)
                    {
                        Write(stream, Frame(0x8, new byte[0]));
                        return;
                    }
                    if (opcode == 0x9)
                    {
                        Write(stream, Frame(0xA, payload));
                        continue;
                    }
                    if (opcode > 0x2) continue;
                    message.AddRange(payload);
                    if ((head[0] & 0x80) == 0) continue;
                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.Clear();
                    Served("WS " + text);
                    try
                    {
                        foreach (var item in JArray.Parse(text).Children<JObject>())
                        {
                            string category = (string)item.SelectToken("subscribe.category");
                            if (category != null) lock (_subscribers) subscriber.Categories.Add(category);
                        }
                    }
                    catch (Exception) { }
                }
            }
            finally
            {
                lock (_subscribers) _subscribers.Remove(subscriber);
            }
        }

        private static byte[] ReadExactly(Stream reader, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = reader.Read(data, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return data;
        }
    }
}
