/*
 * Builds an XML schema, without compiling it, that declares five named complex types for typed
 * values in the context-data target namespace, which is bound to the nx prefix. Each type has
 * simple content extending an XML Schema built-in type (string, integer, float, boolean,
 * dateTime). Each also adds two optional attributes, readonly and system, both defaulting to
 * "false". A caller gets a fresh schema object on every call and must add it to a schema set or
 * compile it before validating with it.
 */
using System.Xml;
using System.Xml.Schema;

namespace ZalriRex.ContextData
{
	public static class BaseElements
	{
        /// <summary>
        /// The same four variables are reused for every type block. Each new object is attached to
        /// its parent collection right after creation and only then configured, which works because
        /// the collections hold references to those objects.
        /// </summary>
        public static XmlSchema NewBaseSchema ()
        {
            XmlSchema schema = new XmlSchema ();
            schema.Namespaces.Add("nx", "http://www.vendor.example/ContextData");
            schema.TargetNamespace = "http://www.vendor.example/ContextData";

            // StringValue: the element text may be any xs:string, so an element such as <x
            // readonly="true">abc</x> fits this type.
            XmlSchemaComplexType complexType = new XmlSchemaComplexType ();
            schema.Items.Add (complexType);
            complexType.Name = "StringValue";
            XmlSchemaSimpleContent content = new XmlSchemaSimpleContent ();
            complexType.ContentModel = content;
            XmlSchemaSimpleContentExtension extension = new XmlSchemaSimpleContentExtension ();
            content.Content = extension;
            // The base type is named in the XML Schema namespace, not in the nx target namespace
            // that the declared types belong to.
            extension.BaseTypeName = new XmlQualifiedName ("string", "http://www.w3.org/2001/XMLSchema");
            XmlSchemaAttribute attribute;
            
            // Optional with a default, so after validation an absent readonly attribute is treated
            // as "false"; system below works the same way.
            attribute = new XmlSchemaAttribute ();
            complexType.Attributes.Add (attribute);
            attribute.Name = "readonly";
            attribute.Use = XmlSchemaUse.Optional;
            attribute.DefaultValue = "false";

            attribute = new XmlSchemaAttribute ();
            complexType.Attributes.Add (attribute);
            attribute.Name = "system";
            attribute.Use = XmlSchemaUse.Optional;
            attribute.DefaultValue = "false";

            // IntValue extends xs:integer, which is unbounded, so the schema accepts numbers
            // outside the 32-bit range.
            complexType = new XmlSchemaComplexType ();
            schema.Items.Add (complexType);
            complexType.Name = "IntValue";
            content = new XmlSchemaSimpleContent ();
            complexType.ContentModel = content;
            extension = new XmlSchemaSimpleContentExtension ();
            content.Content = extension;
            extension.BaseTypeName = new XmlQualifiedName ("integer", "http://www.w3.org/2001/XMLSchema");

            attribute = new XmlSchemaAttribute ();
            complexType.Attributes.Add (attribute);
            attribute.Name = "readonly";
            attribute.Use = XmlSchemaUse.Optional;
            attribute.DefaultValue = "false";

            attribute = new XmlSchemaAttribute ();
            complexType.Attributes.Add (attribute);
            attribute.Name = "system";
            attribute.Use = XmlSchemaUse.Optional;
            attribute.DefaultValue = "false";

            // FloatValue extends xs:float, the single-precision XML Schema type.
            complexType = new XmlSchemaComplexType ();
            schema.Items.Add (complexType);
            complexType.Name = "FloatValue";
            content = new XmlSchemaSimpleContent ();
            complexType.ContentModel = content;
            extension = new XmlSchemaSimpleContentExtension ();
            content.Content = extension;
            extension.BaseTypeName = new XmlQualifiedName ("float", "http://www.w3.org/2001/XMLSchema");

            attribute = new XmlSchemaAttribute ();
            complexType.Attributes.Add (attribute);
            attribute.Name = "readonly";
            attribute.Use = XmlSchemaUse.Optional;
            attribute.DefaultValue = "false";

            attribute = new XmlSchemaAttribute ();
            complexType.Attributes.Add (attribute);
            attribute.Name = "system";
            attribute.Use = XmlSchemaUse.Optional;
            attribute.DefaultValue = "false";

            // BoolValue extends xs:boolean, whose lexical forms are true, false, 1 and 0.
            complexType = new XmlSchemaComplexType ();
            schema.Items.Add (complexType);
            complexType.Name = "BoolValue";
            content = new XmlSchemaSimpleContent ();
            complexType.ContentModel = content;
            extension = new XmlSchemaSimpleContentExtension ();
            content.Content = extension;
            extension.BaseTypeName = new XmlQualifiedName ("boolean", "http://www.w3.org/2001/XMLSchema");

            attribute = new XmlSchemaAttribute ();
            complexType.Attributes.Add (attribute);
            attribute.Name = "readonly";
            attribute.Use = XmlSchemaUse.Optional;
            attribute.DefaultValue = "false";

            attribute = new XmlSchemaAttribute ();
            complexType.Attributes.Add (attribute);
            attribute.Name = "system";
            attribute.Use = XmlSchemaUse.Optional;
            attribute.DefaultValue = "false";

            // DateTimeValue extends xs:dateTime, the combined date-and-time form with an optional
            // time-zone offset.
            complexType = new XmlSchemaComplexType ();
            schema.Items.Add (complexType);
            complexType.Name = "DateTimeValue";
            content = new XmlSchemaSimpleContent ();
            complexType.ContentModel = content;
            extension = new XmlSchemaSimpleContentExtension ();
            content.Content = extension;
            extension.BaseTypeName = new XmlQualifiedName ("dateTime", "http://www.w3.org/2001/XMLSchema");

            attribute = new XmlSchemaAttribute ();
            complexType.Attributes.Add (attribute);
            attribute.Name = "readonly";
            attribute.Use = XmlSchemaUse.Optional;
            attribute.DefaultValue = "false";

            attribute = new XmlSchemaAttribute ();
            complexType.Attributes.Add (attribute);
            attribute.Name = "system";
            attribute.Use = XmlSchemaUse.Optional;
            attribute.DefaultValue = "false";

            // Returned uncompiled, so attribute defaults and base types are resolved only when the
            // schema is compiled in a set.
            return schema;
        }
	}
}
