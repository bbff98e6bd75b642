#pragma warning disable 0162

namespace A {
    using System;
    
    internal class EmbeddedAssemblyResolver {
        
        private static readonly global::System.Reflection.Assembly resourceAssembly;
        
        static EmbeddedAssemblyResolver() {
            global::System.AppDomain.CurrentDomain.ResourceResolve += new global::System.ResolveEventHandler(EmbeddedAssemblyResolver.OnResourceResolve);
            global::System.AppDomain.CurrentDomain.AssemblyResolve += new global::System.ResolveEventHandler(EmbeddedAssemblyResolver.OnAssemblyResolve);
            global::System.Reflection.Assembly assembly = global::System.Reflection.Assembly.GetExecutingAssembly();
            string text = EmbeddedAssemblyResolver.GetResourceName(assembly);
            resourceAssembly = global::System.Reflection.Assembly.Load(text);
        }
        
        internal static void Initialize() {
        }
        
        private static global::System.Reflection.Assembly OnAssemblyResolve(object sender, global::System.ResolveEventArgs args) {
            global::System.Reflection.Assembly assembly = global::System.Reflection.Assembly.GetExecutingAssembly();
            string text = EmbeddedAssemblyResolver.GetResourceName(assembly);
            if (args.Name.StartsWith(text)) {
                global::System.IO.Stream s = assembly.GetManifestResourceStream(text);
                byte[] array = BO.A(97L, s);
                return global::System.Reflection.Assembly.Load(array);
            }
            return null;
        }
        
        private static string GetResourceName(global::System.Reflection.Assembly assembly) {
            string text = assembly.FullName;
            int num = text.IndexOf(',');
            if ((num >= 0)) {
                text = text.Substring(0, num);
            }
            return (text + '&');
        }
        
        private static global::System.Reflection.Assembly OnResourceResolve(object sender, global::System.ResolveEventArgs args) {
            if ((EmbeddedAssemblyResolver.resourceAssembly != null)) {
                string[] manifestResourceNames = EmbeddedAssemblyResolver.resourceAssembly.GetManifestResourceNames();
                foreach (string text in manifestResourceNames) {
                    if ((text == args.Name)) {
                        return EmbeddedAssemblyResolver.resourceAssembly;
                    }
                }
                return null;
            }
            return EmbeddedAssemblyResolver.resourceAssembly;
        }
    }
}
#pragma warning restore 0162
