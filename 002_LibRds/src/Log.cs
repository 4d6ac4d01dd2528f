using System;
using System.Diagnostics;

namespace LibRds
{
    /// <summary>
    /// Writes through System.Diagnostics.Trace, with the level as the category.
    /// </summary>
    static class Log
    {
        public static void Debug(string message)
        {
            Trace.WriteLine(message, "Debug");
        }

        public static void Verbose(string message)
        {
            Trace.WriteLine(message, "Verbose");
        }
    }
}
