/*
 * Stand-in for the ETABS program (a Windows host these machines lack): a process named ETABS,
 * so that the bridge finds one running, whose model is the file that ETABS_MODEL names.
 */
using System;
using System.Threading;

namespace ETABS
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("ETABS stand-in running, model: " + Environment.GetEnvironmentVariable("ETABS_MODEL"));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
