using System;
using System.IO;
using System.Reflection;

namespace A
{
    internal class EmbeddedAssemblyResolver {
        static readonly Assembly resourceAssembly;

        static EmbeddedAssemblyResolver()
        {
            // Both handlers must be registered before the Assembly.Load below, since that load can
            // only succeed through OnAssemblyResolve.
            AppDomain.CurrentDomain.ResourceResolve += OnResourceResolve;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string name = GetEmbeddedName(executingAssembly);
            // Until this assignment completes, OnResourceResolve sees null and resolves nothing.
            resourceAssembly = Assembly.Load(name);
        }

        /// <summary>
        /// Empty on purpose: calling it forces the static constructor to run once.
        /// </summary>
        internal static void Initialize()
        {
        }

        static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string name = GetEmbeddedName(executingAssembly);
            // Prefix match, so a full display name like "App&, Version=..." still matches.
            if (args.Name.StartsWith(name))
            {
                Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(name);
                byte[] rawBytes = NH.A(0x61L, manifestResourceStream);
                return Assembly.Load(rawBytes);
            }
            // Null leaves the request to other handlers or the default failure.
            return null;
        }

        static string GetEmbeddedName(Assembly assembly)
        {
            string fullName = assembly.FullName;
            int length = fullName.IndexOf(',');
            if (length >= 0)
            {
                fullName = fullName.Substring(0, length);
            }
            return string.Concat(fullName, '&');
        }

        static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            if (resourceAssembly != null)
            {
                foreach (string resourceName in resourceAssembly.GetManifestResourceNames())
                {
                    if (resourceName == args.Name)
                    {
                        return resourceAssembly;
                    }
                }
                return null;
            }
            return resourceAssembly;
        }
    }
}
