// Stand-in for the host framework's PrivateMemberLock: a plain monitor lock.
using System;
using System.Threading;

namespace NationalInstruments.Core
{
    public sealed class PrivateMemberLock
    {
        private readonly object _monitor = new object();

        public PrivateMemberLock(string name)
        {
        }

        /// <summary>
        /// Takes the lock; disposing the result releases it.
        /// </summary>
        public IDisposable Acquire()
        {
            Monitor.Enter(_monitor);
            return new Releaser(_monitor);
        }

        private sealed class Releaser : IDisposable
        {
            private readonly object _monitor;

            public Releaser(object monitor)
            {
                _monitor = monitor;
            }

            public void Dispose()
            {
                Monitor.Exit(_monitor);
            }
        }
    }
}
