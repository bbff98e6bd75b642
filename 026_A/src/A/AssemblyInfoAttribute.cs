/*
 * Attribute taking one string argument that its constructor ignores entirely.
 */
using System;
using ZalriRex.ApplicationServer;

namespace A
{
    internal class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(string str)
        {

        }
    }
}
