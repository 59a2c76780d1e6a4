// Stand-in for the host framework's Disposable base class: only the members the plug-in calls.
using System;
using System.Threading;

namespace NationalInstruments.Core
{
    /// <summary>
    /// Runs <see cref="DisposeManagedResources"/> once, on the first <see cref="Dispose"/>.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                DisposeManagedResources();
            }
        }

        protected virtual void DisposeManagedResources()
        {
        }

        protected void ThrowIfDisposed()
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
