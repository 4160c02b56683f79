/*
 * Extension that writes any object as an XML element named after its runtime type. The element
 * gets one child per readable, non-indexed property whose type is primitive, enum, string or
 * decimal.
 */
namespace CustomXmlSerializer
{
    using System;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Writes an object's public properties of simple types as XML, for logging.
    /// </summary>
    public static class CustomXmlSerializer
    {
        public static string ToXml(this object value)
        {
            Type type = value.GetType();
            var element = new XElement(
                type.Name,
                type.GetProperties()
                    .Where(x => x.CanRead && x.GetIndexParameters().Length == 0 && IsSimple(x.PropertyType))
                    .Select(x => new XElement(x.Name, x.GetValue(value))));
            return element.ToString();
        }

        private static bool IsSimple(Type type)
        {
            // Other types, such as DateTime or nested objects, are left out.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal);
        }
    }
}
