/*
 * Adds the SIP instance performance-counter installer, so running this assembly's installers also
 * sets up those counters.
 */
using System.Configuration.Install;
using System.ComponentModel;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters;

namespace ZalriRex.SipServer
{
    [RunInstaller(true)]
    public class SipServerInstaller : Installer
    {
        public SipServerInstaller()
        {
            this.Installers.Add(SipInstanceCounters.Installer);
        }
    }
}
