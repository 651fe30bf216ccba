using System.Threading;

namespace Janus.Utils
{
    /// <summary>
    /// A lock that the thread holding it may take again; each Lock needs its own Unlock.
    /// </summary>
    class Sync
    {
        private readonly object _lock = new object();

        public void Lock()
        {
            Monitor.Enter(_lock);
        }

        public void Unlock()
        {
            Monitor.Exit(_lock);
        }
    }
}
