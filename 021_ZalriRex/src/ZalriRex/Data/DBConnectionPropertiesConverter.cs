using System;
using System.ComponentModel;
using System.Globalization;

namespace ZalriRex.Data
{
    /// <summary>
    /// Shows a DBConnectionProperties setting as its connection string in a property grid and
    /// builds one back from the text typed there.
    /// </summary>
    public class DBConnectionPropertiesConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (text != null)
                return new DBConnectionProperties(text);
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            DBConnectionProperties properties = value as DBConnectionProperties;
            if (destinationType == typeof(string) && properties != null)
                return properties.GetConnectionString();
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
