using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Les informations générales relatives à un assembly dépendent de l'ensemble d'attributs suivant.
// Changez les valeurs de ces attributs pour modifier les informations associées à un assembly.
[assembly: AssemblyTitle("Dialer")]
[assembly: AssemblyDescription("Outbound dialing engine for workgroup functionalities")]
[assembly: AssemblyConfiguration("Application Server for workgroup functionalities")]
[assembly: AssemblyCompany("ZalriRex")]
[assembly: AssemblyProduct("Brinovo Application Server Addon")]
[assembly: AssemblyCopyright("")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]		
// Le paramètre ComVisible à FALSE rend les types invisibles dans cet assembly aux 
// composants COM.  Si vous devez accéder à un type dans cet assembly à partir de 
// COM, affectez la valeur TRUE à l'attribut ComVisible sur ce type.
[assembly: ComVisible(false)]
// Le GUID suivant est pour l'ID de la typelib si ce projet est exposé à COM
[assembly: Guid("18e57b23-e148-45ec-95cb-c80fe3706bd8")]
// Les informations de version pour un assembly se composent des quatre valeurs suivantes :
//
//      Version principale
//      Version secondaire 
//      Numéro de build
//      Révision
//

[assembly: AssemblyVersion("3.0.0.237")]
[assembly: AssemblyFileVersion("2.8.0.150")]

namespace A
{
    internal class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(string str)
        {
        }
    }
}
