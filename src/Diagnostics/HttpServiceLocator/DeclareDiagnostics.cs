using System.ComponentModel.Composition;

namespace NationalInstruments.Diagnostics.HttpServiceLocator
{
    /// <summary>
    /// Declares the diagnostics of the HttpServiceLocator assembly.
    /// </summary>
    [Export(typeof(DeclareDiagnostics))]
    [PartMetadata("AssemblyLicense", "Diagnostics")]
    public class DeclareDiagnostics
    {
    }
}
