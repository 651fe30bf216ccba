using System;

using Crestron.SimplSharp;

namespace Janus.Debug
{
    /// <summary>
    /// A named debug output. It prints "name: text" on the console only while debug is enabled and
    /// the Manager has its name enabled. The constructor does not reach the Manager, which builds
    /// its own printer before it is ready.
    /// </summary>
    class Printer
    {
        private string _name;

        public Printer(string name)
        {
            _name = name;
        }

        public string Name { get { return _name; } }

        public void PrintLine(string text)
        {
            if (Manager.Enabled && Manager.PrinterEnabled(_name))
            {
                CrestronConsole.PrintLine(_name + ": " + text);
            }
        }

        public void PrintLine(string format, params object[] args)
        {
            PrintLine(String.Format(format, args));
        }
    }
}
