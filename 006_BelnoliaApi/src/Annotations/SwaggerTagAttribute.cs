/*
 * Repeatable attribute naming a tag for a class or method; the name comes from the constructor,
 * while the descriptions, documentation link and AddToDocument flag are set as named arguments.
 */
using System;

namespace Belnolia.Api.Annotations
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerTagAttribute : Attribute
    {
        public SwaggerTagAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public string DocumentationDescription { get; set; }

        public string DocumentationUrl { get; set; }
        
        public bool AddToDocument { get; set; }
    }
}
