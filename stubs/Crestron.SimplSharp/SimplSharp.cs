// Replacement for the Crestron SimplSharp SDK (console, strings, timers): written from the callers in
// src/, handing the work on to .NET.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            // Writes to this process's standard output, whereas Crestron's CrestronConsole prints
            // to the control system's own console.
            Console.WriteLine(message);
        }
    }

    /// <summary>A string as the host program's signals carry it.</summary>
    public class SimplSharpString
    {
        private readonly string _text;

        public SimplSharpString(string text)
        {
            _text = text;
        }

        public static implicit operator SimplSharpString(string text)
        {
            return new SimplSharpString(text);
        }

        public override string ToString()
        {
            return _text;
        }
    }

    public delegate void CTimerCallbackFunction(object userSpecific);

    /// <summary>
    /// A one-shot or repeating timer over System.Threading.Timer; the callback gets userSpecific.
    /// </summary>
    public class CTimer : IDisposable
    {
        private readonly CTimerCallbackFunction _callback;
        private readonly object _userSpecific;
        private readonly Timer _timer;

        public CTimer(CTimerCallbackFunction callback, long dueTime)
            : this(callback, null, dueTime, Timeout.Infinite)
        {
        }

        public CTimer(CTimerCallbackFunction callback, object userSpecific, long dueTime, long repeatPeriod)
        {
            _callback = callback;
            _userSpecific = userSpecific;
            _timer = new Timer(Fire, null, dueTime, repeatPeriod);
        }

        private void Fire(object state)
        {
            _callback(_userSpecific);
        }

        public void Reset(long dueTime)
        {
            Reset(dueTime, Timeout.Infinite);
        }

        public void Reset(long dueTime, long repeatPeriod)
        {
            _timer.Change(dueTime, repeatPeriod);
        }

        public void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}

namespace Crestron.SimplSharp.Cryptography
{
    public static class MD5
    {
        public static System.Security.Cryptography.MD5 Create()
        {
            return System.Security.Cryptography.MD5.Create();
        }
    }
}
