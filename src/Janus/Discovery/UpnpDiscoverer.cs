using System;
using System.Linq;
using System.Text;

namespace Janus.Discovery
{
    /// <summary>
    /// A Simple UPnP Discoverer Implementation
    /// </summary>
    internal class UpnpDiscoverer : Discoverer<UpnpDevice>
    {
        private string _serviceType;
        /// <summary>
        /// Set only while the UDP socket reports CONNECTED and cleared again on DISCONNECTED.
        /// </summary>
        private bool _discoveryOn = false;

        private Comms.UDP udp = new Comms.UDP();
        private Comms.HTTPClient httpFetch = new Comms.HTTPClient();
        private Timer.AsyncTimer _PollingTimer = null;

        public UpnpDiscoverer() { httpFetch.Initialise(null); }

        public string PrinterName
        {
            get
            {
                return myDebugger.Name;
            }
        }

        public override void StartDiscovery()
        {
            // An empty search target is sent as "ST: " with nothing after it.
            StartDiscovery("");
        }

        /// <summary>
        /// Begins the discovery process with a ServiceType. Control will be returned to the calling Thread and events raised via Discovered event.
        /// </summary>
        public void StartDiscovery(string serviceType)
        {
            myDebugger.PrintLine("Starting discovery");
            // Stored so each repeated M-SEARCH from the poll timer uses the same search target.
            _serviceType = serviceType;
            //Start Listening for discovery response
            udp.DataRX += new Comms.Socket.J_SocketRXEventHandler(DataReceive);
            // Handlers are added on every call, so starting twice without stopping subscribes them
            // again and each response is handled twice.
            udp.SocketStatusChange += new Comms.Socket.J_SocketStatusChangeEventHandler(OnConnectionChange);
            //Connect to Upnp Discovery IP
            udp.ConnectTo("239.255.255.250", 1900);
        }

        private void OnConnectionChange(Comms.Socket socket, Comms.Socket.J_SocketStatus status)
        {
            if (Comms.Socket.J_SocketStatus.CONNECTED == status)
            {
                // The first M-SEARCH is sent only once the socket reports it is connected, never
                // straight from StartDiscovery.
                _discoveryOn = true;
                /* Best way to figure out which interfaces are up for the UDP client (CP2 has multiple interfaces) is to start the polling and then quit polling
                 * when the broadcast fails due to the interface not being up*/
                MSearch();
            }
            else if (Comms.Socket.J_SocketStatus.DISCONNECTED == status)
            {
                _discoveryOn = false;
                // Stopping the timer here ends the repeated searches once the socket drops.
                if (null != _PollingTimer)
                {
                    _PollingTimer.Stop();
                    _PollingTimer = null;
                }
            }
        }

        public bool DiscoveryOn
        {
            get { return _discoveryOn; }
        }

        /// <summary>
        /// Stop the discovery process. Control will be returned to the calling Thread and events raised via Discovered event.
        /// </summary>
        public override void StopDiscovery()
        {
            myDebugger.PrintLine("Stopping discovery");
            // The timer is not stopped here; that happens when the socket raises DISCONNECTED.
            udp.Disconnect();
            // The handlers go with it, so a later start subscribes them once again.
            udp.DataRX -= new Comms.Socket.J_SocketRXEventHandler(DataReceive);
            udp.SocketStatusChange -= new Comms.Socket.J_SocketStatusChangeEventHandler(OnConnectionChange);
        }

        /// <summary>
        /// MSearch, as documented in the UPnP Spec's discovery section http://upnp.org/specs/arch/UPnP-arch-DeviceArchitecture-v1.0.pdf
        /// </summary>
        private void MSearch()
        {
            myDebugger.PrintLine("Sending M-SEARCH");
            // Header lines must end in CRLF and the request must end with an empty line, or
            // devices ignore it. MX:3 lets devices delay their reply up to three seconds.
            string MSearch = "M-SEARCH * HTTP/1.1\r\n" +
                              "HOST: 239.255.255.250:1900\r\n" +
                              "ST: " + _serviceType + "\r\n" +
                              "MAN:\"ssdp:discover\"\r\n" +
                              "MX:3\r\n" +
                              "\r\n";
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(MSearch);
            udp.SendData(bytes);

            /* Stop polling timer (if running) and start a new one */
            if (null != _PollingTimer) _PollingTimer.Stop();

            StartNewPollTimer();
        }

        /// <summary>
        /// Creates and Starts a new timer to poll every 10 seconds
        /// </summary>
        private void StartNewPollTimer()
        {
            _PollingTimer = new Timer.AsyncTimer("DiscoveryPollingTimer");
            _PollingTimer.Callback = new Timer.TimerCallback(TimerCalledBack);
            // Interval in milliseconds: 10000 gives one new M-SEARCH every ten seconds.
            _PollingTimer.Start(10000);
        }

        /// <summary>
        /// Called back by Timer object above. Just re-sweeps the Net with another MSEARCH.
        /// </summary>
        private void TimerCalledBack(Timer.AsyncTimer from)
        {
            // Each callback sends a search, which also replaces the timer, so polling continues
            // until the socket disconnects; a tick that comes after that sends nothing.
            if (_discoveryOn)
                MSearch();
        }

        /// <summary>
        /// Called when a response to the MSEARCCH is returned to the client
        /// </summary>
        private void DataReceive(Comms.Socket socket, byte[] theData)
        {
            string data = Encoding.ASCII.GetString(theData, 0, theData.Length);
            // Only successful search responses are handled; other traffic on the multicast group
            // is ignored.
            if (data.Contains("HTTP/1.1 200 OK"))
            {
                // The header name is found case-insensitively; 9 is the length of "location:",
                // which is skipped below.
                int index = data.ToLower().IndexOf("location:");
                myDebugger.PrintLine("DataReceive: " + data);
                if (-1 != index)
                {
                    string location = data.Substring(index + 9).TrimStart();
                    myDebugger.PrintLine("location: " + location);
                    index = location.IndexOf("\r\n");
                    if (-1 != index)
                        location = location.Substring(0, index).Trim();

                    if (location.Length > 7)
                    {
                        string ip = location.Substring(7);

                        // A location with no explicit port is dropped and no device is raised.
                        if (-1 != ip.IndexOf(":"))
                        {
                            ip = ip.Substring(0, ip.IndexOf(":"));

                            string XML = null;
                            // A failed GET leaves XML null, so that response is skipped.
                            try { XML = httpFetch.GetRequest(location, null); }
                            catch { myDebugger.PrintLine("Unable to GET uPnP device at location: {0}", location); }
                            if (null != XML)
                            {
                                myDebugger.PrintLine("Returning: " + ip);

                                UpnpDevice device = null;

                                try
                                {
                                    /*
                                    <?xml version="1.0"?>
                                    <root xmlns="urn:schemas-upnp-org:device-1-0">
                                            <specVersion>
                                                    <major>1</major>
                                                    <minor>0</minor>
                                            </specVersion>
                                        <device>
                                            <deviceType>urn:schemas-upnp-org:device:Basic:1</deviceType>
                                            <friendlyName>Basic 108 ()</friendlyName>
                                            <manufacturer>Crestron Electronics</manufacturer>
                                            <manufacturerURL>http://www.crestron.com</manufacturerURL>
                                            <modelDescription>Crestron Control Processor</modelDescription>
                                            <modelName>Basic 108</modelName>
                                            <modelNumber>CP2E PLUS 03-2012</modelNumber>
                                            <serialNumber/>
                                            <UDN>uuid:00.00.90.12.22.ee</UDN>
                                            <serviceList>
                                                <service>
                                                    <serviceType>urn:schemas-upnp-org:service:StandardControl:1</serviceType>
                                                    <serviceId>urn:upnp-org:serviceId:STDCTL</serviceId>
                                                    <SCPDURL>services/STDCTL.xml</SCPDURL>
                                                </service>
                                            </serviceList>
                                            <presentationURL>http://169.254.2.1/?SYSTEM=sys_js_upnp.html</presentationURL>
                                        </device>
                                    </root>
                                    */
                                    Xml.Element root = Xml.Element.Parse(XML);

                                    Xml.Element deviceElement = root.GetElement("device");

                                    // Any missing element makes GetElement throw, and the catch
                                    // drops the device, so partly described devices are never
                                    // raised.
                                    device = new UpnpDevice();
                                    device.DeviceType = deviceElement.GetElement("deviceType").GetValueAsString();
                                    device.FriendlyName = deviceElement.GetElement("friendlyName").GetValueAsString();
                                    device.Manufacturer = deviceElement.GetElement("manufacturer").GetValueAsString();
                                    device.ManufacturerUrl = deviceElement.GetElement("manufacturerURL").GetValueAsString();
                                    device.ModelDescription = deviceElement.GetElement("modelDescription").GetValueAsString();
                                    device.ModelName = deviceElement.GetElement("modelName").GetValueAsString();
                                    device.ModelNumber = deviceElement.GetElement("modelNumber").GetValueAsString();
                                    device.SerialNumber = deviceElement.GetElement("serialNumber").GetValueAsString();
                                    device.Udn = deviceElement.GetElement("UDN").GetValueAsString();
                                    device.Ip = ip;

                                    myDebugger.PrintLine("Found " + device.Manufacturer + " " + device.ModelName);
                                }
                                catch { device = null; }
                                //Callback all criteria are matched and device is non-null
                                if (null != device)
                                {
                                    // Raised for every valid response, so the same device can be
                                    // reported again on each ten second poll.
                                    RaiseDiscovery(device);
                                }
                            }
                        }
                    }
                }
            }

        }
    }
}
