/*
 * Hooks the current app domain's resource and assembly resolve events when the class is first
 * used, so that loads which fail in this domain come to these handlers. The static constructor
 * registers both handlers and then loads an assembly whose name is the executing assembly's simple
 * name plus '&'. That load goes through OnAssemblyResolve, which reads a manifest resource of the
 * same name, passes the stream to HN.J with 97, and loads the returned bytes. Later resource
 * lookups are answered from the loaded assembly when it lists the requested name.
 */
using System;

namespace A
{
    internal class AssemblyResolver
    {
        /// <summary>
        /// Set once by the static constructor. Holds the assembly that OnResourceResolve searches
        /// and returns.
        /// </summary>
        static readonly System.Reflection.Assembly s_ResourceAssembly;

        static AssemblyResolver()
        {
            // Both handlers are registered before the Load below, so that Load can be served by
            // OnAssemblyResolve.
            AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(OnResourceResolve);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);

            System.Reflection.Assembly RA = System.Reflection.Assembly.GetExecutingAssembly();
            string Name = GetResourceName(RA);

            s_ResourceAssembly = System.Reflection.Assembly.Load(Name);
        }

        /// <summary>
        /// The body is empty. Calling it only forces the static constructor to run, which registers
        /// the handlers and loads the assembly.
        /// </summary>
        internal static void Initialize()
        {
        }

        static System.Reflection.Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            System.Reflection.Assembly RA = System.Reflection.Assembly.GetExecutingAssembly();
            string n = GetResourceName(RA);
            
            // A display name such as "App&, Culture=neutral" starts with "App&" and matches. Any
            // other request returns null, so the runtime keeps searching elsewhere.
            if (args.Name.StartsWith(n))
            {
                System.IO.Stream S = RA.GetManifestResourceStream(n);
                byte[] Data = HN.J(97, S);
                
                return System.Reflection.Assembly.Load(Data);
            }
            
            return null;
        }

        /// <summary>
        /// Keeps the text before the first comma of the full name, which is the simple name, and
        /// appends '&amp;'. For example, "App, Culture=neutral" gives "App&amp;".
        /// </summary>
        static string GetResourceName(System.Reflection.Assembly assembly)
        {
            string RA = assembly.FullName;
            int p = RA.IndexOf(',');
            
            if (p >= 0)
                RA = RA.Substring(0, p);
            
            return (RA + '&');
        }

        /// <summary>
        /// Returns the loaded assembly only when one of its manifest resource names exactly equals
        /// the requested name, and null otherwise. The last return is reached only when the field
        /// is null, so it also yields null.
        /// </summary>
        static System.Reflection.Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            if (AssemblyResolver.s_ResourceAssembly != null)
            {
                foreach (string name in AssemblyResolver.s_ResourceAssembly.GetManifestResourceNames())
                    if (name == args.Name)
                        return AssemblyResolver.s_ResourceAssembly;
                
                return null;
            }
            
            return AssemblyResolver.s_ResourceAssembly;
        }
    }
}
