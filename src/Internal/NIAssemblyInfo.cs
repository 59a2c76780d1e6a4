using System;
using System.Reflection;
using NationalInstruments.VI.AssemblyMetadata;

[assembly: AssemblyFileVersion(NationalInstruments.Internal.NIAssemblyInfo.FileVersion)]
[assembly: AssemblyDescription("NIAssemblySourceCodeDescription=NI LabVIEW Diagnostics HttpServiceLocator")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyVersion(NationalInstruments.Internal.NIAssemblyInfo.Version)]
[assembly: AssemblyReadableFileVersion(NationalInstruments.Internal.NIAssemblyInfo.ReadableFileVersion)]

namespace NationalInstruments.Internal
{
    /// <summary>
    /// This class is for code constants for version numbers
    /// </summary>
    #pragma warning disable 1591
    #pragma warning disable 1573
    internal class NIAssemblyInfo
    {
        public const string Version = "9.0.0.0";
        public const string ReadableFileVersion = "9.10.0f685";
        public const string FileVersion = "9.10.0.49837";
        public const string ProductVersion = "2023 Q4";
        public const int FileBuildYear = 2023;
    }
}
