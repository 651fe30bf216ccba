// Does the host program's part, which can't be had here, and no more: creates the real VWProcessorCS,
// prints every callback as one line, calls InitializeConnections from its arguments, then calls the
// public method that each typed line names, with the rest of the line as its arguments.
using System;
using System.Linq;
using System.Reflection;
using VWProcessorSharp;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Any argument count other than five prints the usage and returns before a module is
            // made.
            if (args.Length != 5)
            {
                Console.WriteLine("usage: Example <ip> <secure 0|1> <user> <password> <maxPresets>");
                return;
            }
            // All six callbacks are set before InitializeConnections is called, so any output
            // raised during that call is printed too.
            var module = new VWProcessorCS();
            module.StrOutCallbackFn = (join, text) => Console.WriteLine("StrOut[" + join + "] = " + text);
            module.StrOutArrayCallbackFn = (join, index, text) => Console.WriteLine("StrOutArray[" + join + "][" + index + "] = " + text);
            module.AnalogOutCallbackFn = (join, value) => Console.WriteLine("AnalogOut[" + join + "] = " + value);
            module.AnalogOutArrayCallbackFn = (join, index, value) => Console.WriteLine("AnalogOutArray[" + join + "][" + index + "] = " + value);
            module.DigitalOutCallbackFn = (join, value) => Console.WriteLine("DigitalOut[" + join + "] = " + value);
            module.DigitalOutArrayCallbackFn = (join, index, value) => Console.WriteLine("DigitalOutArray[" + join + "][" + index + "] = " + value);

            // The secure flag (args[1]) goes first and the address second. A non-numeric flag or
            // maxPresets makes int.Parse throw, and nothing here catches it.
            module.InitializeConnections(int.Parse(args[1]), args[0], args[2], args[3], int.Parse(args[4]));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Runs of spaces give no empty words, so "  Foo  1 " becomes Foo and 1.
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                string[] rest = words.Skip(1).ToArray();
                // The name must match exactly, case included. A method taking one string fits any
                // word count. Where two overloads fit, the choice follows GetMethods' order, which
                // .NET does not fix.
                MethodInfo method = typeof(VWProcessorCS).GetMethods().FirstOrDefault(m => m.Name == words[0] &&
                    (m.GetParameters().Length == rest.Length || (m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string))));
                if (method == null)
                {
                    Console.WriteLine("No method " + words[0] + " taking " + rest.Length + " arguments");
                    continue;
                }
                try
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    // A one-string method gets the words rejoined by single spaces, or "" when
                    // none follow. Otherwise each word is converted to its parameter's type, so
                    // "Foo 3 x" against (int, int) fails on x.
                    object[] values = parameters.Length == 1 && parameters[0].ParameterType == typeof(string)
                        ? new object[] { string.Join(" ", rest) }
                        : parameters.Select((p, i) => Convert.ChangeType(rest[i], p.ParameterType)).ToArray();
                    method.Invoke(module, values);
                }
                catch (Exception e)
                {
                    // Invoke wraps a method's own exceptions in TargetInvocationException, so the
                    // inner message is shown. Failures inside the module are also reported as
                    // wrong arguments.
                    Console.WriteLine("Wrong arguments for " + words[0] + ": " + (e.InnerException ?? e).Message);
                }
            }
        }
    }
}
