using System;

namespace Janus.Timer
{
    /// <summary>
    /// Delegate function that defines how the callback function needs to be structured for 
    /// an asynchronous timer.
    /// </summary>
    /// <param name="firedBy">The instance of the timer that has expired</param>
    delegate void TimerCallback(AsyncTimer firedBy);
}
