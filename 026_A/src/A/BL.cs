/*
 * Loads a second assembly packed as a manifest resource of the executing assembly and routes
 * resource lookups to it. The static constructor hooks both resolve events, then requests that
 * assembly by a derived name. The runtime passes the request to OnAssemblyResolve, which reads the
 * resource of that name, runs its bytes through ZK.A and loads the result.
 */
namespace A
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using ZalriRex.AgendaServer;

    internal class BL
    {
        static readonly Assembly ResourceAssembly;

        static BL()
        {
            // Handlers are attached before Assembly.Load below, because that load relies on
            // OnAssemblyResolve.
            AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(OnResourceResolve);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
            Assembly current = Assembly.GetExecutingAssembly();
            string dll = GetEmbeddedName(current);
            ResourceAssembly = Assembly.Load(dll);
        }

        /// <summary>
        /// Empty; calling it only forces the static constructor to run once.
        /// </summary>
        internal static void A()
        {
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string text2 = GetEmbeddedName(assembly);
            if (args.Name.StartsWith(text2))
            {
                Stream stream = assembly.GetManifestResourceStream(text2);

                byte[] buffer1 = ZK.A(97L, stream);
                return Assembly.Load(buffer1);
            }
            return null;
        }

        private static string GetEmbeddedName(Assembly assembly)
        {
            string fullName = assembly.FullName;
            int index = fullName.IndexOf(',');
            if (index >= 0) fullName = fullName.Substring(0, index);
            return string.Concat(fullName, '&');
        }

        private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            // Returns null when that assembly is absent or holds no resource whose name matches
            // exactly.
            if (ResourceAssembly != null)
            {
                foreach (string key in ResourceAssembly.GetManifestResourceNames()) if (key == args.Name) return ResourceAssembly;
                return null;
            }
            return ResourceAssembly;
        }
    }
}
