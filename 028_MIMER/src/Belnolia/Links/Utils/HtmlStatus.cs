using System.Collections;
using System.Net;
using System.Reflection;
using System.Text;

namespace Belnolia.Links.Utils
{
    public static class HtmlStatus
    {
        /// <summary>
        /// Appends an HTML table with one row per item and one column per public readable property
        /// of the type, leaving out the properties marked NoDump.
        /// </summary>
        public static void DumpExportedHtmlStatus(IEnumerable items, System.Type type, StringBuilder sb)
        {
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            sb.Append("<table><tr>");
            foreach (PropertyInfo property in properties)
            {
                if (property.CanRead && !property.IsDefined(typeof(NoDumpAttribute), true))
                    sb.Append("<th>").Append(WebUtility.HtmlEncode(property.Name)).Append("</th>");
            }
            sb.AppendLine("</tr>");
            foreach (object item in items)
            {
                sb.Append("<tr>");
                foreach (PropertyInfo property in properties)
                {
                    if (!property.CanRead || property.IsDefined(typeof(NoDumpAttribute), true))
                        continue;
                    object value;
                    try
                    {
                        value = property.GetValue(item, null);
                    }
                    catch
                    {
                        value = null;
                    }
                    sb.Append("<td>").Append(WebUtility.HtmlEncode(value == null ? "" : value.ToString())).Append("</td>");
                }
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");
        }
    }
}
