/*
 * Shares one SimulatedHttpServiceLocatorServer among all holders through a reference count. The
 * first Acquire creates a Lazy that builds the server, later calls reuse it, and the Release that
 * brings the count to zero disposes it. Every successful Acquire must be matched by exactly one
 * Release.
 */
using System;

namespace NationalInstruments.Diagnostics.HttpServiceLocator
{
    internal static class SimulatedHttpServiceLocatorServerManager
    {
        private static int _refCount = 0;
        private static Lazy<SimulatedHttpServiceLocatorServer> _lazyInstance;
        private static Core.PrivateMemberLock _lock = new Core.PrivateMemberLock("SimulatedHttpServiceLocatorServerManager");

        public static SimulatedHttpServiceLocatorServer Acquire()
        {
            using (_lock.Acquire())
            {
                if(_refCount == 0)
                {
                    // The server itself is built on the first Value call, outside the lock. Lazy's
                    // default thread-safe mode makes concurrent acquirers receive the same
                    // instance.
                    _lazyInstance = new Lazy<SimulatedHttpServiceLocatorServer>(() => new SimulatedHttpServiceLocatorServer());
                }
                _refCount += 1;
            }
            try
            {
                // Lazy in this mode caches a constructor exception, which is why the catch clears
                // the instance once no holders remain.
                return _lazyInstance.Value;
            }
            catch
            {
                // A server that failed to start is given back, so a later Acquire makes a new one.
                using (_lock.Acquire())
                {
                    _refCount -= 1;
                    if (_refCount == 0)
                    {
                        _lazyInstance = null;
                    }
                }
                throw;
            }
        }

        public static void Release()
        {
            SimulatedHttpServiceLocatorServer serviceLocatorServer = null;
            using (_lock.Acquire())
            {
                Verifier.VerifyValueIsNotNull(_lazyInstance, nameof(_lazyInstance));
                _refCount -= 1;

                if (_refCount == 0)
                {
                    // The server is taken out under the lock and disposed after the lock is
                    // released, so disposal does not hold the lock.
                    serviceLocatorServer = _lazyInstance.Value;
                    _lazyInstance = null;
                }
            }
            serviceLocatorServer?.Dispose();
        }
    }
}
