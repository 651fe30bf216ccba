// Stand-in for the video wall processor (a device, which is not rebuilt): starts Device on 127.0.0.1:80
// and :443 with the state file named on the command line, and prints one line for each request it serves.
using System;
using System.IO;
using System.Threading;

namespace VWDevice
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string here = AppContext.BaseDirectory;
            string state = args.Length > 0 ? args[0] : Path.Combine(here, "state.json");
            var device = new Device(state, Path.Combine(here, "device.crt"), Path.Combine(here, "device.key"));
            device.RequestServed += line => Console.WriteLine(line);
            device.Start();
            Console.WriteLine("Stand-in video wall processor on 127.0.0.1:80 and 127.0.0.1:443 (" + state + ")");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
