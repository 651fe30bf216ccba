/*
 * Holds what one UPnP device description reported plus the address its search reply came from; all
 * properties are independent settable strings with no checks.
 */
namespace Janus.Discovery
{
    /// <summary>
    /// Represents a discovered UPnP device
    /// </summary>
    internal class UpnpDevice
    {
        public string DeviceType { get; set; }

        public string FriendlyName { get; set; }

        public string Manufacturer { get; set; }

        public string ManufacturerUrl { get; set; }

        public string ModelDescription { get; set; }

        public string ModelName { get; set; }

        public string ModelNumber { get; set; }

        public string SerialNumber { get; set; }

        public string Udn { get; set; }

        public string Ip { get; set; }

        public override string ToString()
        {
            // Manufacturer Maker, ModelName M1 and FriendlyName Lobby give Maker M1 (Lobby); a
            // null part becomes empty text.
            return string.Format("{0} {1} ({2})", Manufacturer, ModelName, FriendlyName);
        }
    }
}
