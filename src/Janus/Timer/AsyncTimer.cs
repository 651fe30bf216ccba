using Crestron.SimplSharp;

using Janus.Utils;

using System;

namespace Janus.Timer
{
    /// <summary>
    /// Wraps a CTimer that is created on first start and reset on later starts, so one instance
    /// drives at most one timer.
    /// </summary>
    class AsyncTimer
    {
        /// <summary>
        /// Debug output printer for this timer.
        /// </summary>
        Janus.Debug.Printer myDebugger;

        /// <summary>
        /// Initial delay before the timer fires.
        /// </summary>
        private int _StartDelay = 0;
        /// <summary>
        /// Time in ms between firing events.
        /// </summary>
        private int _Repeat = 0;
        /// <summary>
        /// This is the association point for the Janus.Timer.AsyncTimer
        /// and the Crestron.SimplSharp.CTimer. This is the difference.
        /// </summary>
        private CTimer timer;

        /// <summary>
        /// Used to lock when working with the timer so that it is not left in odd
        /// transition states when all is actually well.
        /// </summary>
        private Janus.Utils.Sync _timerLock = new Janus.Utils.Sync();

        /// <summary>
        /// This is the callback to the creating program that is called when the
        /// timer has been triggered.
        /// </summary>
        private TimerCallback _callback;

        /// <summary>
        /// The timer name used for debug output.
        /// </summary>
        private String _name;

        /// <summary>
        /// Returns the debug stream name so tracing can be performed.
        /// </summary>
        public String DebugSystem { get { return myDebugger.Name; } }
        /// <summary>
        /// The delay in ms before the first firing, as last requested.
        /// </summary>
        public int StartDelay { get { return _StartDelay; } }
        /// <summary>
        /// The frequency for repeated firings of the timer.
        /// </summary>
        public int Repeat { get { return _Repeat; } }
        /// <summary>
        /// This is the callback to the creating program that is called when the
        /// timer has been triggered. SET
        /// </summary>
        public TimerCallback Callback { get { return _callback; } set { _callback = value; } }
        /// <summary>
        /// This is the unique timer instance name for use in debug outputs.
        /// </summary>
        public String Name { get { return _name; } set { _name = value; } }

        // Creates a timer with no name - causing the hashcode to be used
        // during debug trace output.
        public AsyncTimer()
            : this(null)
        {
        }

        // Creates a named Timer with no delay time and no repeat - only valid
        // on CreateTimer calls.
        public AsyncTimer(String name)
        {
            this.myDebugger = Janus.Debug.Manager.CreatePrinter(this);

            this.Name = name;
        }

        // This is the destructure and will stop the timer if it is active at delete time.
        // It is a precautionary step, in order to prevent any unwanted , but possible firings
        // after the delegate has been removed (deallocated) in this manner.
        ~AsyncTimer()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
        }

        // Creates a one-shot timer with no repeat that fires after the 'ms' number of milliseconds.
        public void Start(int time)
        {
            CreateTimer(time);
        }

        // Create a CTimer with a specific firing and repeat time in milliseconds
        public void CreateTimerWithRepeat(int time, int repeat)
        {
            TimerCreation(time, repeat);
        }

        // create a one-shot timer with a specific firing time in milliseconds
        public void CreateTimer(int time)
        {
            TimerCreation(time, 0);
        }

        // Stop a running/not running timer
        // If the timer is running/in-the-middle-of-running
        // then it will stop that timer.
        public void Stop()
        {
            myDebugger.PrintLine(this.GetHashCode() + ":" + (Name == null ? "null" : Name) + ": Locking to stop timer");
            try
            {
                _timerLock.Lock();

                myDebugger.PrintLine(GetHashCode() + ":" + (Name == null ? "null" : Name) + ": Stopping timer");

                // Stop keeps the CTimer, so a later start resets it rather than creating a new
                // one.
                if (timer != null)
                {
                    timer.Stop();
                }
            }
            finally
            {
                _timerLock.Unlock();

                myDebugger.PrintLine(GetHashCode() + ":" + (Name == null ? "null" : Name) + ": Unlocked timer for stop");
            }
        }

        /**
        * Execute the callback - controlling that a callback exists
        * 
        * @param state unused timer state.
        */
        private void TimerCallback(Object state)
        {
            // A null Callback stops the timer, so a repeating timer whose callback was cleared
            // fires no further calls.
            if (null != Callback)
            {
                myDebugger.PrintLine(GetHashCode() + ":" + (Name == null ? "null" : Name) + ": Calling timer callback ");
                try
                {
                    // Exceptions from the callback are logged and swallowed, so a throwing
                    // callback does not end repeat firings.
                    Callback(this);
                }
                catch (Exception e)
                {
                    myDebugger.PrintLine(GetHashCode() + ":" + (Name == null ? "null" : Name) + ": Callback threw exception: " + e);
                }
            }
            else
            {
                myDebugger.PrintLine(GetHashCode() + ":" + (Name == null ? "null" : Name) + ": null callback - ending timer");
                Stop();
            }
        }

        /**
        * The actual creation of the timer based upon the input values.
        * 
        * time IS a required element as we need to take some action - 
        * so the smallest valid time is 1 milli-second.
        * 
        * repeat may be zero, but if it is anything else the timer
        * will fire again every repeat milliseconds.
        * 
        * @param time the number of milliseconds to wait before firing the callback for the first time.
        * @param repeat the number of milliseconds to wait before firing the callback again. If this 
        * number is zero (0) then the callback will be called once.
        */
        private void TimerCreation(int time, int repeat)
        {
            // Checked before the lock and before the fields change, so a failed start leaves
            // StartDelay and Repeat untouched.
            if (null == Callback)
                throw new Exception("Callback is null. Can not start a timer with a null value in Callback.");

            _StartDelay = time;
            _Repeat = repeat;

            // Repeat 0 means one shot. Any other value repeats every Repeat ms after the first
            // firing at time ms.
            if (0 == _Repeat)
            {
                myDebugger.PrintLine(this.GetHashCode() + ":" + (Name == null ? "null" : Name) + ": Locking to create timer with delay of: " + time + "ms");
                try
                {
                    _timerLock.Lock();
                    if (timer == null)
                    {
                        myDebugger.PrintLine(this.GetHashCode() + ":" + (Name == null ? "null" : Name) + ": Creating timer with delay of: " + time + "ms");
                        timer = new CTimer(TimerCallback, time);
                    }
                    else
                    {
                        myDebugger.PrintLine(this.GetHashCode() + ":" + (Name == null ? "null" : Name) + ": Resetting timer to delay of: " + time + "ms");
                        // Resetting with a single argument makes an earlier repeating timer fire
                        // once only.
                        timer.Reset(time);
                    }
                }
                finally
                {
                    _timerLock.Unlock();

                    myDebugger.PrintLine(this.GetHashCode() + ":" + (Name == null ? "null" : Name) + ": Unlocked timer for create");
                }
            }
            else
            {
                myDebugger.PrintLine(this.GetHashCode() + ":" + (Name == null ? "null" : Name) + ": Locking to create timer with delay of: " + time + "ms and repeating every "+repeat+"ms");
                try
                {
                    _timerLock.Lock();
                    if (timer == null)
                    {
                        myDebugger.PrintLine(this.GetHashCode() + ":" + (Name == null ? "null" : Name) + ": Creating timer with delay of: " + time + "ms and repeating every "+repeat+"ms");
                        timer = new CTimer(TimerCallback, null, time, repeat);
                    }
                    else
                    {
                        myDebugger.PrintLine(this.GetHashCode() + ":" + (Name == null ? "null" : Name) + ": Resetting timer to delay of: " + time + "ms and repeating every " + repeat + "ms");
                        timer.Reset(time, repeat);
                    }
                }
                finally
                {
                    _timerLock.Unlock();

                    myDebugger.PrintLine(this.GetHashCode() + ":" + (Name == null ? "null" : Name) + ": Unlocked timer for create");
                }
            }
        }
    }
}
