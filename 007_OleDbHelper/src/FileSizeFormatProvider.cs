/*
 * Formats numbers as file sizes scaled to KB, MB, GB or TB, for example String.Format(provider,
 * "{0:fs}", 1536) gives "1.50KB". GetFormat returns this object when asked for ICustomFormatter,
 * so composite formatting routes each item through Format. Any other format string, a string
 * argument, or a value that cannot convert to decimal falls back to the argument's own formatting.
 */
namespace OleDbHelper
{
    using System;

    public class FileSizeFormatProvider : IFormatProvider, ICustomFormatter
    {
        private const string FileSizeFormat = "fs";
        private static readonly decimal OneKiloByte = 1024M;
        private static readonly decimal OneMegaByte = OneKiloByte * 1024M;
        private static readonly decimal OneGigaByte = OneMegaByte * 1024M;
        private static readonly decimal OneTeraByte = OneGigaByte * 1024M;

        public object GetFormat(Type formatType)
        {
            if (formatType == typeof(ICustomFormatter))
            {
                return this;
            }
            return null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            // Only format strings that begin with "fs" are handled here; a null format or any
            // other format gets the argument's default formatting.
            if (format == null || !format.StartsWith(FileSizeFormat))
            {
                return DefaultFormat(format, arg, formatProvider);
            }

            if (arg is string)
            {
                return DefaultFormat(format, arg, formatProvider);
            }

            decimal size;

            // An InvalidCastException from a type with no decimal conversion falls back to default
            // formatting; other exceptions from the conversion are not caught here.
            try
            {
                size = Convert.ToDecimal(arg);
            }
            catch (InvalidCastException)
            {
                return DefaultFormat(format, arg, formatProvider);
            }

            string suffix;
            // The thresholds use strict greater-than, so exactly 1024 bytes takes the KB branch
            // and shows as 1 KB. Any value of 1 MB or less, including 0 and negative numbers, is
            // shown in KB: 512 becomes 0.50KB.
            if (size > OneTeraByte)
            {
                size /= OneTeraByte;
                suffix = "TB";
            }
            else if (size > OneGigaByte)
            {
                size /= OneGigaByte;
                suffix = "GB";
            }
            else if (size > OneMegaByte)
            {
                size /= OneMegaByte;
                suffix = "MB";
            }
            else
            {
                size /= OneKiloByte;
                suffix = "KB";
            }
            // The text after "fs" becomes the numeric format for the scaled value, so "fsN0"
            // applied to 2097152 gives "2MB". No space is placed before the suffix, and an empty
            // remainder defaults to N2.
            var precision = format.Substring(2);
            if (String.IsNullOrEmpty(precision))
            {
                precision = "N2";
            }
            var formatRest = "{0:" + precision + "}{1}";

            return String.Format(formatRest, size, suffix);
        }

        /// <summary>
        /// Uses IFormattable with the same format and provider when the argument supports it, and
        /// otherwise plain ToString.
        /// </summary>
        private static string DefaultFormat(string format, object arg, IFormatProvider formatProvider)
        {
            var formattableArg = arg as IFormattable;
            if (formattableArg != null)
            {
                return formattableArg.ToString(format, formatProvider);
            }
            return arg.ToString();
        }
    }
}
