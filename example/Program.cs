// Example host: does the part of the host program that loads the plug-in, which is not rebuilt
// here. It composes the plug-in with MEF, leaves out parts whose feature toggle is off, prints the
// port of the simulated service locator and stops it when Enter is pressed or the input ends.
using System;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using NationalInstruments.Core.Web;
using NationalInstruments.FeatureToggles;
using NationalInstruments.Restricted.FeatureToggles;

namespace NationalInstruments.Diagnostics.HttpServiceLocator.Example
{
    public static class Program
    {
        public static int Main()
        {
            using (var container = new CompositionContainer(CreateCatalog()))
            {
                var provider = container.GetExportedValueOrDefault<IHttpServiceLocatorPortProvider>();
                if (provider == null)
                {
                    Console.Error.WriteLine(
                        $"The simulated service locator is off: list {DiagnosticsHttpServiceLocatorFeatureToggles.SimulatedServiceLocator} in {FeatureToggleValueCache.EnabledTogglesVariable}.");
                    return 1;
                }
                Console.WriteLine($"Simulated service locator at http://127.0.0.1:{provider.Port}/");
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
            return 0;
        }

        /// <summary>
        /// The plug-in's parts, less those whose RequiredFeatureToggle is off.
        /// </summary>
        public static ComposablePartCatalog CreateCatalog()
        {
            var pluginCatalog = new AssemblyCatalog(typeof(SimulatedHttpServiceLocatorPortProvider).Assembly);
            return pluginCatalog.Filter(part =>
                !part.Metadata.TryGetValue("RequiredFeatureToggle", out object key)
                || new FeatureToggleValueCache((string)key).IsEnabled);
        }
    }
}
