/*
 * Names generated schema types by dropping a trailing "Model" from the hint, so "ErrorModel"
 * becomes "Error" and other hints pass unchanged.
 */
using System.Collections.Generic;
using NJsonSchema;

namespace Belnolia.Api.Annotations
{
    public class ModelTypeNameGenerator : ITypeNameGenerator
    {
        public string Generate(JsonSchema schema, string typeNameHint, IEnumerable<string> reservedTypeNames)
        {
            return typeNameHint.EndsWith("Model") ? typeNameHint.Substring(0, typeNameHint.Length - 5) : typeNameHint;
        }
    }
}
