/*
 * Marker attribute with no data, placed on classes, methods, properties or parameters.
 */
using System;

namespace Belnolia.Api.Annotations
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Parameter)]
    public class SwaggerIgnoreAttribute : Attribute
    {
    }
}
