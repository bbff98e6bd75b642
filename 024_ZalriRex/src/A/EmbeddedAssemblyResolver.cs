/*
 * Loads a companion assembly kept as a manifest resource of the executing assembly, and hooks the
 * AppDomain so unresolved assembly and resource lookups reach it. Initialize only triggers the
 * static constructor, which does the hooking and the loading.
 */
namespace A
{
    using System;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Resolves assemblies and resources from an assembly embedded as a manifest resource
    /// </summary>
    internal class EmbeddedAssemblyResolver
    {
        /// <summary>
        /// Set once by the static constructor; OnResourceResolve searches its resources.
        /// </summary>
        private static readonly Assembly s_EmbeddedAssembly;

        static EmbeddedAssemblyResolver()
        {
            // Both handlers are attached before the Load below, which only succeeds through
            // OnAssemblyResolve.
            AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(OnResourceResolve);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
            Assembly executing = Assembly.GetExecutingAssembly();
            string embeddedName = GetEmbeddedName(executing);
            s_EmbeddedAssembly = Assembly.Load(embeddedName);
        }

        public EmbeddedAssemblyResolver()
        {
        }

        /// <summary>
        /// Forces the static initialization
        /// </summary>
        internal static void Initialize()
        {
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly executing = Assembly.GetExecutingAssembly();
            string embeddedName = GetEmbeddedName(executing);
            // A prefix match, so a requested name with version or culture parts still matches.
            if (args.Name.StartsWith(embeddedName))
            {
                Stream stream = executing.GetManifestResourceStream(embeddedName);
                // The raw resource stream and a fixed number go through RJ.J, and the returned
                // bytes are loaded.
                byte[] data = RJ.J(97L, stream);
                return Assembly.Load(data);
            }
            return null;
        }

        private static string GetEmbeddedName(Assembly assembly)
        {
            string name = assembly.FullName;
            int comma = name.IndexOf(',');
            if (comma >= 0)
                name = name.Substring(0, comma);
            return string.Concat(name, '&');
        }

        private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            if (s_EmbeddedAssembly != null)
            {
                // Exact, case-sensitive match; no match returns null.
                foreach (string resourceName in s_EmbeddedAssembly.GetManifestResourceNames())
                {
                    if (resourceName == args.Name)
                        return s_EmbeddedAssembly;
                }
                return null;
            }
            // Reached only when s_EmbeddedAssembly is null, so this returns null.
            return s_EmbeddedAssembly;
        }
    }
}
