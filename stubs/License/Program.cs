// Stand-in for the licence service that `CRAppServer -license` hands over to. No licence server
// can be reached from here, so it always refuses: it says so and ends the process with a non-zero
// exit code. It makes and accepts no key.
using System;

namespace License
{
    internal static class Program
    {
        internal static void LicenceMain(string[] args)
        {
            Console.Error.WriteLine("Licence service refused: no licence server is available, no licence was issued.");
            Environment.Exit(3);
        }
    }
}
