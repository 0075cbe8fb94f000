// Stand-in for LaunchXSA.exe, the Signal Analyzer's launcher (a host program, not rebuilt here).
// UpdateFPGA starts it to restart the analyzer after an update (-rs); it reports that it starts the
// Signal Analyzer, with the arguments it was given, and exits.
using System;
using System.Diagnostics;

namespace Agilent.SA.SystemInternal
{
    internal static class LaunchXSA
    {
        private static int Main(string[] args)
        {
            string message = string.Format("LaunchXSA: starting the Signal Analyzer with arguments '{0}'; no analyzer is installed on this machine.", string.Join(" ", args));
            Console.WriteLine(message);
            Trace.WriteLine(message);
            return 0;
        }
    }
}
