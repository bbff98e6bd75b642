/*
 * Defines an attribute that accepts one string argument but stores nothing.
 */
namespace A
{
    class AssemblyInfoAttribute : System.Attribute
    {
        public AssemblyInfoAttribute(string str) { }
    }
}
