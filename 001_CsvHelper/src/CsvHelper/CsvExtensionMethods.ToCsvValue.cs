/*
 * Turns a value into CSV text: null becomes empty, and every character listed in
 * charactersToEscape gets the escape character put in front of it.
 */
using System.Linq;
using System.Text;

namespace CsvHelper
{
    public static partial class CsvExtensionMethods
    {
        private static string ToCsvValue(object value, bool outputTextQualifier, char escape, char[] charactersToEscape)
        {
            var result = new StringBuilder();
            foreach (var c in value?.ToString() ?? string.Empty)
            {
                if (charactersToEscape.Contains(c))
                {
                    result.Append(escape);
                }
                result.Append(c);
            }

            // The quote check tests the original value, so the number 5 stays unquoted even when
            // outputTextQualifier is true.
            return outputTextQualifier && value is string
                ? DefaultQuoteCharacter + result.ToString() + DefaultQuoteCharacter
                : result.ToString();
        }
    }
}
