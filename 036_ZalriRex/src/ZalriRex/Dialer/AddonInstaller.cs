using System.Configuration.Install;
using System.ComponentModel;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// Running the assembly through the framework install tooling picks up this class and runs its
    /// installers, which is how the dialer's performance counters get created.
    /// </summary>
    [RunInstaller(true)]
    public class AddonInstaller : Installer
    {
        private IContainer c = null;

        public AddonInstaller() 
        {          
            // Initialise le conteneur et ses composants
            InitializeComponent();

            // Adding the counter installer here means installing the add-on creates its counters
            // and uninstalling removes them.
            int index = Installers.Add(PerformanceCounters.DialerInstancesCounters.Installer);
        }

        /// <summary>
        /// Libère les ressources utilisées.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && c != null) 
            {
                c.Dispose();
            }
            
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur de composants

        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // AddonInstaller
            // 
            this.c = new Container();
        }
        #endregion
    }

}
