// Stand-in for the host framework's assembly metadata attribute.
using System;

namespace NationalInstruments.VI.AssemblyMetadata
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AssemblyReadableFileVersionAttribute : Attribute
    {
        public AssemblyReadableFileVersionAttribute(string version)
        {
        }
    }
}
