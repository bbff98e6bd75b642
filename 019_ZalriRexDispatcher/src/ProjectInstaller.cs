/*
 * Marked for installer tools to run. Its only action is adding the installer exposed by
 * CommonCounters to its own Installers.
 */
using System.ComponentModel;
using System.Configuration.Install;
using static ZalriRex.Dispatcher.Diagnostics.PerformanceCounters;

namespace ZalriRex.Dispatcher
{
  [RunInstaller(true)]
  public class ProjectInstaller : System.Configuration.Install.Installer
  {
    public ProjectInstaller()
    {
      Installers.Add(CommonCounters.Installer);
    }
  }
}
