using System;

namespace Belnolia.ClientV2
{
    /// <summary>
    /// Maps a property of a supervision item or value set to its position in the published raw
    /// row; ConverterType, a SupervisionConverterFactory, turns the raw text into the property's
    /// value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SupervisionDataAttribute : Attribute
    {
        public int RawDataIndex { get; set; }
        public Type ConverterType { get; set; }
    }

    /// <summary>
    /// A value set property that the item creates itself (see SupervisionDataCollection).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SupervisionAutoInitPropertyAttribute : Attribute
    {
    }

    /// <summary>
    /// Names the property that holds the description of a supervision item.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SupervisionDescriptionPropertyAttribute : Attribute
    {
        private string m_PropertyName;

        public SupervisionDescriptionPropertyAttribute(string propertyName)
        {
            m_PropertyName = propertyName;
        }

        public string PropertyName
        {
            get { return m_PropertyName; }
        }
    }

    /// <summary>
    /// Gives the converter from a published raw text to a property's value.
    /// </summary>
    public abstract class SupervisionConverterFactory
    {
        public abstract Converter<string, object> GetConverter();
    }
}
