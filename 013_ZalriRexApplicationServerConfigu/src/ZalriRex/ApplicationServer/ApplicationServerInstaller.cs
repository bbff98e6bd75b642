using System.ComponentModel;
using System.Configuration.Install;
using ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Installation of CR Performance Counters
    /// </summary>
    [global::System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    [RunInstaller(true)]
    public class ApplicationServerInstaller : Installer
    {
        /// <summary>
        /// Component.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationServerInstaller"/> class.
        /// </summary>
        public ApplicationServerInstaller()
        {
            // InitializeComponent is empty, so components stays null and Dispose only calls the
            // base class.
            InitializeComponent();
            // Each counter category installs through its own installer, so adding a category here
            // makes it register at install and be removed at uninstall.
            Installers.Add(CommonCounters.Installer);
            Installers.Add(UdpCounters.Installer);
            Installers.Add(ChannelCounters.Installer);
            Installers.Add(AsyncChannelCounters.Installer);
            Installers.Add(ReportingCounters.Installer);
            Installers.Add(AcdCounters.Installer);
            Installers.Add(AcdWaitingCounters.Installer);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
        }
    }
}
