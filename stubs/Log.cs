// Stand-in for the host framework's Log and Verifier: errors go to standard error.
using System;

namespace NationalInstruments.Core
{
    public static class Log
    {
        public static void ReportError(uint id, string message)
        {
            Console.Error.WriteLine($"Error {id}: {message}");
        }
    }
}

namespace NationalInstruments
{
    public static class Verifier
    {
        public static void VerifyValueIsNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
