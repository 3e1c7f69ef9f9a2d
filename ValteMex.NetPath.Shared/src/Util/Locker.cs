/*
 * Wraps Monitor in IDisposable. The constructor blocks until it takes the lock, and Dispose
 * releases it only if the calling thread holds it. A null lock object throws.
 */
using System;
using System.Threading;

namespace ValteMex.NetPath.Shared.Util
{
    internal sealed class Locker : IDisposable
    {
        private readonly object lockObject;
        public Locker(object lockObject)
        {
            if (lockObject == null) throw new ArgumentNullException(nameof(lockObject));

            this.lockObject = lockObject;
            Monitor.Enter(this.lockObject);
        }

        public void Dispose()
        {
            if (Monitor.IsEntered(this.lockObject))
                Monitor.Exit(this.lockObject);
        }
    }
}
