// Stand-in for EnsureProcessExit.exe, the platform helper that UpdateFPGA starts as it exits
// (Update.ForceExitIfRequired): it waits up to -sec seconds for the process -pid (named -name) to
// end, and ends it if it is still running. With -debug it first waits that many seconds for a
// debug session to attach.
using System;
using System.Diagnostics;
using System.Threading;

namespace Agilent.SA.SystemInternal
{
    /// <summary>
    /// EnsureProcessExit -pid id -name name -sec seconds [-debug seconds]
    /// </summary>
    internal static class EnsureProcessExit
    {
        private static int Main(string[] args)
        {
            int pid = 0;
            string name = null;
            int waitSec = 0;
            int debugWaitSec = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "-pid":
                        pid = int.Parse(args[i + 1]);
                        break;
                    case "-name":
                        name = args[i + 1];
                        break;
                    case "-sec":
                        waitSec = int.Parse(args[i + 1]);
                        break;
                    case "-debug":
                        debugWaitSec = int.Parse(args[i + 1]);
                        break;
                }
            }

            if (debugWaitSec > 0)
            {
                Console.WriteLine("Waiting " + debugWaitSec + " sec for debug session to attach ...");
                Thread.Sleep(debugWaitSec * 1000);
            }

            DateTime end = DateTime.Now.AddSeconds(waitSec);
            while (IsRunning(pid) && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            if (IsRunning(pid))
            {
                string message = string.Format("EnsureProcessExit: {0} ({1}) still running after {2} sec, ending it.", name, pid, waitSec);
                Console.WriteLine(message);
                Trace.WriteLine(message);
                Process.GetProcessById(pid).Kill();
            }
            return 0;
        }

        // Polled: a process that is not this one's child can't be waited for under Mono
        private static bool IsRunning(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
