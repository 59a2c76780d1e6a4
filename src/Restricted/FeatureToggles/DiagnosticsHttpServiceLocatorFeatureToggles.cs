namespace NationalInstruments.Restricted.FeatureToggles
{
    using System.ComponentModel.Composition;
    using NationalInstruments.Core;
    using NationalInstruments.FeatureToggles;

    /// <summary>
    /// Exposes one switch that gates the simulated locator; the port provider's
    /// RequiredFeatureToggle metadata names the same key.
    /// </summary>
    [ExportFeatureToggles]
    [ExposeFeatureToggle(
        SimulatedServiceLocatorCategory,
        SimulatedServiceLocatorDescription,
        SimulatedServiceLocator,
        CodeReadiness.Private)]
    [PartMetadata(
        "ExportIdentifier",
        ExportIdentifierKey)]
    public class DiagnosticsHttpServiceLocatorFeatureToggles : FeatureTogglesProvider<DiagnosticsHttpServiceLocatorFeatureToggles>
    {
        /// <summary>
        /// The exported export identifier guid in registry format <c>{00000000-0000-0000-0000-000000000000}</c>.
        /// </summary>
        public const string ExportIdentifierKey = "{675DF955-8DDA-49DA-9CB1-2DC503CFEE14}";
        private const string SimulatedServiceLocatorCategory = "Simulated Service Locator";
        private const string SimulatedServiceLocatorDescription = "Enable simulated service locator for debugging";
        /// <summary>
        /// Full key is the prefix plus the suffix; a const may refer to one declared below it, so
        /// the order here does not matter.
        /// </summary>
        public const string SimulatedServiceLocator = FeaturePrefix + "SimulatedServiceLocator";
        private const string FeaturePrefix = "NI.Diagnostics.HttpServiceLocator.FeatureToggles.";

        /// <summary>
        /// Gets whether the simulated service locator is enabled
        /// </summary>
        public static bool IsSimulatedServiceLocatorEnabled => _simulatedServiceLocator.IsEnabled;

        /// <summary>
        /// Created once per process from the full key; the property reads this cache rather than
        /// rebuilding it on every call.
        /// </summary>
        private static readonly FeatureToggleValueCache _simulatedServiceLocator = CreateFeatureToggleValueCache(
            SimulatedServiceLocator);
    }
}
