using System;
using System.ComponentModel.Composition;
using System.Net.Sockets;
using NationalInstruments.Core;
using NationalInstruments.Core.Web;
using NationalInstruments.Restricted.FeatureToggles;

namespace NationalInstruments.Diagnostics.HttpServiceLocator
{
    /// <summary>
    /// Provides a known port for a Simulated Http-based Service Locator to be operational on.
    /// </summary>
    [Export(typeof(IHttpServiceLocatorPortProvider))]
    [PartMetadata("RootContainer", "")]
    [PartMetadata("ExportIdentifier", ExportIdentifierGuid)]
    [PartMetadata("RequiredFeatureToggle", DiagnosticsHttpServiceLocatorFeatureToggles.SimulatedServiceLocator)]
    public sealed class SimulatedHttpServiceLocatorPortProvider : Disposable, IHttpServiceLocatorPortProvider
    {
        /// <summary>
        /// Registry formatted in-process export identifier Guid.
        /// </summary>
        public const string ExportIdentifierGuid = "{4B16D798-18A9-49CE-B3B7-D4C59E5DB242}";
        /// <summary>
        /// Shared instance; this provider does not own it outright and must give it back through
        /// the manager, not dispose it.
        /// </summary>
        private readonly SimulatedHttpServiceLocatorServer _server;

        private SimulatedHttpServiceLocatorPortProvider()
        {
            // Each provider adds one reference; the matching Release is in
            // DisposeManagedResources, so every instance must be disposed exactly once or the
            // server stays alive.
            _server = SimulatedHttpServiceLocatorServerManager.Acquire();
        }

        /// <summary>
        /// Disposes the resources owned by the receiver.
        /// </summary>
        protected override void DisposeManagedResources()
        {
            SimulatedHttpServiceLocatorServerManager.Release();
            base.DisposeManagedResources();
        }

        /// <summary>
        /// Gets the http port for making service locator requests.
        /// </summary>
        public int Port => _server.Port;
    }
}
