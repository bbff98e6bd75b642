using System;
using System.Reflection;
using System.IO;

namespace A
{
    class EmbeddedAssemblyResolver
    {
        static readonly Assembly EmbeddedAssembly;
        /// <summary>
        /// The handlers are attached before the Assembly.Load below, so that load is already served
        /// by OnAssemblyResolve from the manifest resource.
        /// </summary>
        static EmbeddedAssemblyResolver()
        {
            AppDomain.CurrentDomain.ResourceResolve += OnResourceResolve;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            var executing = Assembly.GetExecutingAssembly();
            var name = GetEmbeddedName(executing);
            EmbeddedAssembly = Assembly.Load(name);
        }

        /// <summary>
        /// Empty on purpose: calling it forces the static constructor to run, and that happens only
        /// once.
        /// </summary>
        internal static void Initialize() { }

        static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var executing = Assembly.GetExecutingAssembly();
            string name = GetEmbeddedName(executing);
            if (args.Name.StartsWith(name))
            {
                Stream stream = executing.GetManifestResourceStream(name);
                byte[] data = CF.J(97, stream);
                return Assembly.Load(data);
            }
            return null;
        }

        static string GetEmbeddedName(Assembly assembly)
        {
            String nameFound = assembly.FullName;
            int index = nameFound.IndexOf(',');
            if (index >= 0) nameFound = nameFound.Substring(0, index);
            return nameFound + '&';
        }

        static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            if (EmbeddedAssemblyResolver.EmbeddedAssembly != null)
            {
                foreach (var name in EmbeddedAssemblyResolver.EmbeddedAssembly.GetManifestResourceNames())
                    if (name == args.Name) return EmbeddedAssemblyResolver.EmbeddedAssembly;
                return null;
            }
            return EmbeddedAssemblyResolver.EmbeddedAssembly;
        }
    }
}
