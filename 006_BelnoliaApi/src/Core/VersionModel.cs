/*
 * Gathers version data: CoreVersionModel formats the versions of the executing and entry
 * assemblies, and CoreApiInfo adds an entry for each exported type carrying VersionAttribute. All
 * work happens in the constructors, so each new CoreApiInfo rescans every assembly loaded in the
 * application domain at that moment.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace Belnolia.Api.Core
{
    [Serializable]
    public class CoreVersionModel
    {
        [DataMember]
        public string ServerVersion;

        [DataMember]
        public string GatewayVersion;

        public CoreVersionModel()
        {
            // The gateway version
            Version gatewayVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            // The server version
            Version serverVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;

            GatewayVersion = string.Format("{0}", gatewayVersion.Revision);
            ServerVersion = string.Format("{0}.{1}.{2}", serverVersion.Major, serverVersion.Minor, serverVersion.Build);
        }

    }

    public class CoreModuleInfo
    {
        public string id;
        public string version;
    }

    public class CoreApiInfo
    {
        public CoreVersionModel version;
        public List<CoreModuleInfo> modules = new List<CoreModuleInfo>(50);

        public CoreApiInfo()
        {
            version = new CoreVersionModel();

            Type attributeType = typeof(VersionAttribute);

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // An exception from one assembly skips the rest of its types; entries already
                // added from it stay in the list.
                try
                {
                    foreach (TypeInfo type in assembly.GetExportedTypes())
                    {
                        VersionAttribute versionAttribute = type.GetCustomAttribute(attributeType) as VersionAttribute;
                        if (versionAttribute != null)
                        {
                            // Every "Controller" substring is removed before lowercasing, so
                            // WorkflowController becomes "workflow".
                            modules.Add(new CoreModuleInfo { id = type.Name.Replace("Controller", "").ToLower(), version = versionAttribute.VersionString });
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }
}
