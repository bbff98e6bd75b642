/*
 * Sets the assembly's title and version attributes, and declares an attribute whose constructor
 * ignores its string argument.
 */
using System;
using System.Reflection;

[assembly:AssemblyTitleAttribute("TortaVik")]
[assembly: AssemblyFileVersionAttribute("3.0.0.0317")]
[assembly: AssemblyInformationalVersionAttribute("3.0.0.317-12d427ff460f8c65b567d5a07e0418565db2bc69")]

namespace BuildInfo {
    internal class AssemblyInfoAttribute : System.Attribute {
        public AssemblyInfoAttribute(string str) {
        }
    }
}
