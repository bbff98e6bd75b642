/*
 * Registers the executable as an automatically started Windows service running under LocalSystem.
 * The process and service installers are built and added to Installers just before install and
 * just before uninstall, so that install can read Context parameters to work out the service's
 * dependencies. Both paths use the same ServiceName, which is what ties the uninstall to the
 * service that was installed.
 */
using System;
using System.ServiceProcess;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using ZENDAVO.Core;

namespace ZalriRex.ApplicationServer
{
    [RunInstaller(true)]
    public class ExeInstaller : Installer
    {
        public ExeInstaller()
        {
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            List<string> depends = new List<string>();
            // depends-if holds comma-separated optional dependencies: each name is kept only if a
            // service with that name exists on this machine.
            if(!string.IsNullOrEmpty(this.Context.Parameters["depends-if"]))
            {
                foreach(string name in this.Context.Parameters["depends-if"].Split(','))
                {
                    try
                    {
                        // Reading DisplayName queries the service control manager, which throws
                        // for an unknown name; the empty catch then drops that entry. For names
                        // that resolve, the canonical ServiceName is recorded rather than the text
                        // as typed.
                        using(ServiceController ctrl = new ServiceController(name))
                        {
                            this.Context.LogMessage("Found dependent service: " + ctrl.DisplayName);
                            depends.Add(ctrl.ServiceName);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // depends holds comma-separated required dependencies, added as given with no
            // existence check; they follow any found through depends-if.
            if(!string.IsNullOrEmpty(this.Context.Parameters["depends"]))
            {
                depends.AddRange(this.Context.Parameters["depends"].Split(','));
            }

            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller {Context = this.Context, Account = ServiceAccount.LocalSystem};
            // An empty dependency list is passed as null rather than as an empty array.
            ServiceInstaller serviceInstaller = new ServiceInstaller
            {
                Context = this.Context,
                ServiceName = "SeldeZa",
                DisplayName = "ZalriRex Application Server",
                StartType = ServiceStartMode.Automatic,
                ServicesDependedOn = depends.Count == 0 ? null : depends.ToArray()
            };

            this.Installers.Add(processInstaller);
            this.Installers.Add(serviceInstaller);

            // The installers are added before the base call so that the base Installer runs them
            // as part of this install.
            base.OnBeforeInstall(savedState);
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            // The installers are rebuilt with the same ServiceName and account as at install; no
            // Context is assigned on this path.
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };

            ServiceInstaller serviceInstaller = new ServiceInstaller
            {
                ServiceName = "SeldeZa",
                DisplayName = "ZalriRex Application Server",
                StartType = ServiceStartMode.Automatic
            };

            this.Installers.Add(processInstaller);
            this.Installers.Add(serviceInstaller);

            base.OnBeforeUninstall(savedState);
        }
    }
}
