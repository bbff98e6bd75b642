/*
 * Loads a second assembly that is stored, encoded, as a manifest resource of the executing
 * assembly. The static constructor hooks both resolve events before calling Assembly.Load on the
 * derived name. OnAssemblyResolve answers that load by decoding the matching resource stream and
 * loading the bytes. OnResourceResolve then serves resource requests from the loaded assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
namespace ExceptionShooting
{
    internal class EmbeddedAssemblyLoader
    {
        private static readonly Assembly m_EmbeddedAssembly;
        static EmbeddedAssemblyLoader()
        {
            AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(OnResourceResolve);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
            Assembly a = Assembly.GetExecutingAssembly();
            string s = GetEmbeddedName(a);
            m_EmbeddedAssembly = Assembly.Load(s);
        }
        public EmbeddedAssemblyLoader() { }
        /// <summary>
        /// Does nothing itself, but a call forces the static constructor to run first, once per
        /// AppDomain.
        /// </summary>
        internal static void Initialize()
        {
        }
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly a = Assembly.GetExecutingAssembly();
            string s = GetEmbeddedName(a);
            if (args.Name.StartsWith(s))
            {
                Stream b = a.GetManifestResourceStream(s);
                byte[] c = PayloadDecoder.Decode(97L, b);
                return Assembly.Load(c);
            }
            return null;
        }
        private static string GetEmbeddedName(Assembly assembly)
        {
            string s = assembly.FullName;
            int i = s.IndexOf(',');
            if (i >= 0) s = s.Substring(0, i);
            return s + "" + '&';
        }
        private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            if (EmbeddedAssemblyLoader.m_EmbeddedAssembly != null) { foreach (string name in EmbeddedAssemblyLoader.m_EmbeddedAssembly.GetManifestResourceNames()) if (name == args.Name) return EmbeddedAssemblyLoader.m_EmbeddedAssembly; return null; }
            return EmbeddedAssemblyLoader.m_EmbeddedAssembly;
        }
    }
}
