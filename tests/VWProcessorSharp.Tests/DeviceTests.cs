using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VWDevice;
using Xunit;

namespace VWProcessorSharp.Tests
{
    /// <summary>
    /// Sets the module's six callbacks as the host does and keeps the latest value of each output.
    /// </summary>
    class Host
    {
        /// <summary>
        /// Shared by all hosts; Interlocked.Increment gives each host a distinct name (user1, user2
        /// and so on), even when hosts are built on different threads.
        /// </summary>
        private static int _hosts;
        /// <summary>
        /// This dictionary is also the lock and the monitor that Set pulses and WaitFor waits on.
        /// </summary>
        private readonly Dictionary<string, string> _outputs = new Dictionary<string, string>();
        public readonly VWProcessorCS Module = new VWProcessorCS();
        /// <summary>A user name of this host's own, as the device shows requests from earlier hosts too.</summary>
        public readonly string User = "user" + Interlocked.Increment(ref _hosts);

        public Host()
        {
            // Values are kept as their ToString text, so tests compare them with strings such as
            // "40" or "1".
            Module.StrOutCallbackFn = (join, text) => Set("StrOut[" + join + "]", text.ToString());
            Module.StrOutArrayCallbackFn = (join, index, text) => Set("StrOutArray[" + join + "][" + index + "]", text.ToString());
            Module.AnalogOutCallbackFn = (join, value) => Set("AnalogOut[" + join + "]", value.ToString());
            Module.AnalogOutArrayCallbackFn = (join, index, value) => Set("AnalogOutArray[" + join + "][" + index + "]", value.ToString());
            Module.DigitalOutCallbackFn = (join, value) => Set("DigitalOut[" + join + "]", value.ToString());
            Module.DigitalOutArrayCallbackFn = (join, index, value) => Set("DigitalOutArray[" + join + "][" + index + "]", value.ToString());
        }

        private void Set(string output, string value)
        {
            lock (_outputs)
            {
                _outputs[output] = value;
                Monitor.PulseAll(_outputs);
            }
        }

        public string this[string output]
        {
            get { lock (_outputs) return _outputs.TryGetValue(output, out string value) ? value : null; }
        }

        /// <summary>
        /// After this, a wait passes only on a value that is set again, not on one reported while
        /// connecting.
        /// </summary>
        public void Forget()
        {
            lock (_outputs) _outputs.Clear();
        }

        /// <summary>Waits, up to the limit, for the output to show the value.</summary>
        public void WaitFor(string output, string value, int milliseconds = 10000)
        {
            // The deadline is fixed once and each wake uses the time still left: with 10000 ms and
            // a wake after 3 s, it waits at most about 7 s more. Monitor.Wait gives up the lock so
            // that Set can run.
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            lock (_outputs)
            {
                while (this[output] != value)
                {
                    TimeSpan left = until - DateTime.Now;
                    Assert.True(left > TimeSpan.Zero, output + " is " + (this[output] ?? "unset") + ", not " + value);
                    Monitor.Wait(_outputs, left);
                }
            }
        }
    }

    /// <summary>The stand-in device on 127.0.0.1:80 and :443, with a fresh copy of the sample state.</summary>
    class DeviceRun : IDisposable
    {
        /// <summary>
        /// The device fills this from its connection threads, hence the lock.
        /// </summary>
        private readonly List<string> _served = new List<string>();
        public readonly Device Device;

        public DeviceRun()
        {
            string here = AppContext.BaseDirectory;
            // Device reads the file only here and then changes its in-memory copy, so each run
            // starts from the file's values whatever an earlier test set.
            Device = new Device(Path.Combine(here, "state.json"), Path.Combine(here, "device.crt"), Path.Combine(here, "device.key"));
            Device.RequestServed += line => { lock (_served) { _served.Add(line); Monitor.PulseAll(_served); } };
            Device.Start();
        }

        public List<string> Served
        {
            get { lock (_served) return _served.ToList(); }
        }

        /// <summary>Waits, up to the limit, for a request line that starts with the text.</summary>
        public int WaitServed(string start, int milliseconds = 10000)
        {
            // Returns the index of the first match, so comparing two calls shows which request
            // came first. Device writes each line as the method, the path, the body after a space
            // if there is one, then " user=" and the Basic auth name. So "GET
            // /api/v1/routing/canvases user=user2" matches only that host's whole-collection GET,
            // which has no body.
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            lock (_served)
            {
                while (_served.FindIndex(s => s.StartsWith(start)) < 0)
                {
                    TimeSpan left = until - DateTime.Now;
                    Assert.True(left > TimeSpan.Zero, "The device got no " + start);
                    Monitor.Wait(_served, left);
                }
                return _served.FindIndex(s => s.StartsWith(start));
            }
        }

        /// <summary>A change made on the device by another client.</summary>
        public void Put(string path, string json)
        {
            using (var http = new HttpClient())
            {
                // Sent over plain HTTP without credentials, so the logged line has no user part.
                // If the device answers 400 or 404, for example for an unknown property or a value
                // of another JSON type, EnsureSuccessStatusCode throws. The device pushes the
                // change as an event to its WebSocket subscribers.
                http.PutAsync("http://127.0.0.1/api/v1/" + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            }
        }

        public void Dispose()
        {
            // Stop closes every open connection, including the module's WebSocket.
            Device.Stop();
        }
    }

    public class DeviceTests
    {
        /// <summary>
        /// A secure value of 0 means plain HTTP and 1 means TLS. The last wait, for canvas 1's
        /// volume of 40, shows that the canvas reply was applied and not only requested.
        /// </summary>
        static Host Connected(DeviceRun device, int secure = 0)
        {
            var host = new Host();
            host.Module.InitializeConnections(secure, "127.0.0.1", host.User, "secret", 3);
            host.WaitFor("StrOut[1]", "CONNECTED");
            device.WaitServed("GET /api/v1/routing/canvases user=" + host.User);
            host.WaitFor("AnalogOutArray[1][1]", "40");
            return host;
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void ConnectReportsStatusNamesAndPollAndFollowsTheDevice(int secure)
        {
            var device = new DeviceRun();
            try
            {
                Host host = Connected(device, secure);
                host.WaitFor("DigitalOut[1]", "1");
                Assert.Equal("Storyboard 3", host["StrOutArray[1][3]"]);
                host.WaitFor("StrOutArray[2][1]", "HDMI/1");

                // The module's connections drop; nothing is called on the module here, so it must
                // notice by itself.
                device.Dispose();
                host.WaitFor("StrOut[1]", "DISCONNECTED");
                host.WaitFor("DigitalOut[1]", "0");

                // This run uses the same ports and starts with an empty request log, so the
                // windows GET below can only come from the module reconnecting on its own.
                device = new DeviceRun();
                host.WaitFor("StrOut[1]", "CONNECTED");
                host.WaitFor("DigitalOut[1]", "1");
                device.WaitServed("GET /api/v1/routing/windows user=" + host.User);
            }
            finally
            {
                device.Dispose();
            }
        }

        [Fact]
        public void ABadAddressIsLoggedAndOpensNothing()
        {
            var host = new Host();
            string printed;
            try
            {
                // Debug output is switched on so that the module's log is captured; the finally
                // block switches it off again even if the test fails.
                printed = JanusTests.Printed(() =>
                {
                    host.Module.ConsoleCommand("debug -name VWProcessorSharp.VWProcessorCS -on");
                    host.Module.InitializeConnections(0, "10.0.0", "admin", "secret", 3);
                });
            }
            finally
            {
                host.Module.ConsoleCommand("debug -name VWProcessorSharp.VWProcessorCS -off");
            }
            Assert.Contains("Bad address passed as argument - 10.0.0", printed);
            Assert.DoesNotContain("CreateHttpConnection,  10.0.0", printed);
            Assert.DoesNotContain("CreateTCPConnection,  10.0.0", printed);
            // Default preset names are set even though the address is refused, while StrOut[1]
            // stays unset because no connection status is ever reported.
            Assert.Equal("Storyboard 2", host["StrOutArray[1][2]"]);
            Assert.Null(host["StrOut[1]"]);
        }

        [Fact]
        public void PresetNamesComeFromTheDeviceAndAnEmptyOneKeepsTheDefault()
        {
            using (var device = new DeviceRun())
            {
                Host host = Connected(device);
                host.Module.getStoryBoard(2);
                host.WaitFor("StrOutArray[1][2]", "Evening");
                host.Module.getStoryBoards();
                host.WaitFor("StrOutArray[1][1]", "Morning");
                device.WaitServed("GET /api/v1/routing/storyboards user=" + host.User);
                // This is read after Morning has arrived from the list, so Storyboard 3 must still
                // show its default.
                Assert.Equal("Storyboard 3", host["StrOutArray[1][3]"]);
            }
        }

        [Fact]
        public void PresetRecallOnASecureLinkAsksForTheSystemFirst()
        {
            using (var device = new DeviceRun())
            {
                Host host = Connected(device, 1);
                // AnalogOutArray[2][1] is canvas 1's current storyboard: 2 before the recall and 1
                // after it. The index comparison requires the constraints GET to come before the
                // Take POST; Take sets Canvas1's StbdCurrent, which Value reads back.
                host.WaitFor("AnalogOutArray[2][1]", "2");
                host.Module.PresetSelect(1);
                host.WaitFor("AnalogOutArray[2][1]", "1");
                Assert.True(device.WaitServed("GET /api/v1/system/constraints") < device.WaitServed("POST /api/v1/routing/storyboards/stbd1/Take"));
                Assert.Equal("Stbd1", (string)device.Device.Value("canvases", 1)["StbdCurrent"]);

                // Another secure client still waiting for its reply holds nothing up.
                var silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                var other = new Janus.Comms.HTTPSClient();
                other.Initialise(null, null);
                Task<string> waiting = Task.Run(() => other.GetRequest("https://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/", null));
                // AcceptTcpClient blocks until that request has connected, so it is certainly
                // pending while the module fetches; leaving the block closes the connection.
                using (silent.AcceptTcpClient())
                {
                    host.Module.getStoryBoard(2);
                    host.WaitFor("StrOutArray[1][2]", "Evening");
                }
                silent.Stop();
                // Once its connection is closed, the pending request must give null.
                Assert.Null(waiting.Result);
            }
        }

        [Fact]
        public void WindowSourceIsSetAndShownWithSlashes()
        {
            using (var device = new DeviceRun())
            {
                Host host = Connected(device);
                // The device keeps the dotted form the module sent, while the output shows a
                // slash.
                host.Module.SetWindowSource(2, "HDMI.3");
                host.WaitFor("StrOutArray[2][2]", "HDMI/3");
                Assert.Equal("HDMI.3", (string)device.Device.Value("windows", 2)["Input"]);
            }
        }

        [Fact]
        public void CanvasVolumeIsRangeCheckedStepsAndHoldsDeviceReports()
        {
            using (var device = new DeviceRun())
            {
                Host host = Connected(device);
                // These outputs are read without waiting, so the module sets them before any reply
                // arrives. A volume of 101 is refused: the output keeps 99 and no served line
                // contains 101. A step UP from 99 sends 100.
                host.Module.setCanvasVolume(1, 99);
                Assert.Equal("99", host["AnalogOutArray[1][1]"]);
                host.Module.setCanvasVolume(1, 101);
                Assert.Equal("99", host["AnalogOutArray[1][1]"]);
                host.Module.setCanvasVolumeStep(1, "UP");
                Assert.Equal("100", host["AnalogOutArray[1][1]"]);
                device.WaitServed("PUT /api/v1/routing/canvases/Canvas1 {\"AudioVolume\":100}");
                Assert.DoesNotContain(device.Served, s => s.Contains("101"));
                Assert.Equal(100, (int)device.Device.Value("canvases", 1)["AudioVolume"]);

                // A value of 70 set by another client must still not show a second later, yet it
                // must show within the next five seconds.
                device.Put("routing/canvases/Canvas1", "{\"AudioVolume\":70}");
                Thread.Sleep(1000);
                Assert.Equal("100", host["AnalogOutArray[1][1]"]);
                host.WaitFor("AnalogOutArray[1][1]", "70", 5000);
            }
        }

        [Fact]
        public void CanvasMuteIsSetAndToggled()
        {
            using (var device = new DeviceRun())
            {
                Host host = Connected(device);
                host.Module.setCanvasMute(1, 1);
                Assert.Equal("1", host["DigitalOutArray[1][1]"]);
                device.WaitServed("PUT /api/v1/routing/canvases/Canvas1 {\"AudioMute\":true}");
                host.Module.setCanvasMuteToggle(1);
                host.WaitFor("DigitalOutArray[1][1]", "0");
                device.WaitServed("PUT /api/v1/routing/canvases/Canvas1 {\"AudioMute\":false}");
                Assert.False((bool)device.Device.Value("canvases", 1)["AudioMute"]);
            }
        }

        [Fact]
        public void ChangesByAnotherClientAreFedBack()
        {
            using (var device = new DeviceRun())
            {
                Host host = Connected(device);
                // Another client's changes reach the module only as pushed events, and the device
                // sends an event only to subscribers of its category, here WINDOW or CANVAS. The
                // second index of each output is the window or canvas number.
                device.Put("routing/windows/Window2", "{\"Input\":\"DVI.4\"}");
                host.WaitFor("StrOutArray[2][2]", "DVI/4");
                device.Put("routing/canvases/Canvas2", "{\"AudioMute\":false}");
                host.WaitFor("DigitalOutArray[1][2]", "0");
                device.Put("routing/canvases/Canvas2", "{\"AudioVolume\":64}");
                host.WaitFor("AnalogOutArray[1][2]", "64");
            }
        }

        [Fact]
        public void PollingReportsSourcesVolumeMuteAndPreset()
        {
            using (var device = new DeviceRun())
            {
                Host host = Connected(device);
                // AnalogOutArray[2][n] holds canvas n's current storyboard number; paddingGet must
                // reach the device as a constraints GET.
                host.Forget();
                host.Module.getWindows();
                host.Module.getCanvases();
                host.WaitFor("StrOutArray[2][2]", "SDI/2");
                host.WaitFor("AnalogOutArray[1][2]", "60");
                host.WaitFor("DigitalOutArray[1][2]", "1");
                host.WaitFor("AnalogOutArray[2][1]", "2");
                host.WaitFor("AnalogOutArray[2][2]", "0");
                host.Module.paddingGet();
                device.WaitServed("GET /api/v1/system/constraints");
            }
        }

        [Fact]
        public void EventFeedbackRules()
        {
            // No device is used: the messages go straight to the module's handler. Canvas5 and
            // Window0 leave their outputs unset while Canvas4 is applied; a stbd of "NULL" gives 0
            // and "Stbd3" gives 3.
            var host = new Host();
            host.Module.OnCompleteWsMessageReceived("{\"category\":\"CANVAS\",\"event\":\"AUDIOMUTE\",\"data\":{\"canvas\":\"Canvas5\",\"propertyName\":\"AudioMute\",\"value\":\"On\",\"stbd\":\"Stbd1\"}}");
            host.Module.OnCompleteWsMessageReceived("{\"category\":\"WINDOW\",\"event\":\"INPUT\",\"data\":{\"window\":\"Window0\",\"input\":\"HDMI.1\"}}");
            Assert.Null(host["DigitalOutArray[1][5]"]);
            Assert.Null(host["StrOutArray[2][0]"]);

            host.Module.OnCompleteWsMessageReceived("{\"category\":\"CANVAS\",\"event\":\"AUDIOMUTE\",\"data\":{\"canvas\":\"Canvas4\",\"propertyName\":\"AudioMute\",\"value\":\"On\",\"stbd\":\"NULL\"}}");
            Assert.Equal("1", host["DigitalOutArray[1][4]"]);
            Assert.Equal("0", host["AnalogOutArray[2][4]"]);
            host.Module.OnCompleteWsMessageReceived("{\"category\":\"CANVAS\",\"event\":\"AUDIOMUTE\",\"data\":{\"canvas\":\"Canvas4\",\"propertyName\":\"AudioMute\",\"value\":\"Off\",\"stbd\":\"Stbd3\"}}");
            Assert.Equal("0", host["DigitalOutArray[1][4]"]);
            Assert.Equal("3", host["AnalogOutArray[2][4]"]);
        }
    }
}
