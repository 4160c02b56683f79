using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using LumenWorks.Framework.IO.Csv;

namespace CsvHelper
{
    public static partial class CsvExtensionMethods
    {
        private const string DefaultDelimiter = ",";
        private const char DefaultQuoteCharacter = '\"';
        private const char DefaultCommentCharacter = '#';
        private const char DefaultEscapeCharacter = '\\';

        public static void Csv2DataTable(string filePathName, bool hasHeaders, char delimiter, ref DataTable dt)
        {
            // The default quote, escape and comment characters apply, with no value trimming.
            Csv2DataTable(filePathName, hasHeaders, delimiter, DefaultQuoteCharacter, DefaultEscapeCharacter,
                DefaultCommentCharacter, ValueTrimmingOptions.None, ref dt);
        }

        public static DataTable Csv2DataTable(string filePathName, bool hasHeaders, char delimiter)
        {
            return Csv2DataTable(filePathName, hasHeaders, delimiter, DefaultQuoteCharacter, DefaultEscapeCharacter,
                DefaultCommentCharacter, ValueTrimmingOptions.None);
        }

        public static List<T> Csv2DataTable<T>(string filePathName, bool hasHeaders, char delimiter, char quote,
            char escape, char comment) where T : new()
        {
            var result = new DataTable();
            // The table is filled first and converted afterwards, so the whole file is held in
            // memory at once.
            Csv2DataTable(filePathName, hasHeaders, delimiter, quote, escape, comment, ValueTrimmingOptions.None,
                ref result);
            return result.ToList<T>();

        }


        public static DataTable Csv2DataTable(string filePathName, bool hasHeaders, char delimiter, char quote,
            char escape, char comment)
        {
            var result = new DataTable();
            Csv2DataTable(filePathName, hasHeaders, delimiter, quote, escape, comment, ValueTrimmingOptions.None,
                ref result);
            return result;
        }

        public static DataTable Csv2DataTable(string filePathName, bool hasHeaders, char delimiter, char quote,
            char escape, char comment, ValueTrimmingOptions valueTrimmingOptions)
        {
            var result = new DataTable();
            Csv2DataTable(filePathName, hasHeaders, delimiter, quote, escape, comment, valueTrimmingOptions,
                ref result);
            return result;
        }

        /// <summary>
        /// Every other read overload funnels into this one with its defaults filled in.
        /// </summary>
        public static void Csv2DataTable(string filePathName, bool hasHeaders, char delimiter, char quote, char escape,
            char comment, ValueTrimmingOptions valueTrimmingOptions, ref DataTable dt)
        {
            // The file must exist and be readable, otherwise opening it throws before anything is
            // loaded.
            using (var srCsv = new StreamReader(filePathName))
            {
                using (var csv = new CsvReader(srCsv, hasHeaders, delimiter, quote, escape, comment, valueTrimmingOptions, null))
                {
                    // Load adds the rows into the table passed in, so dt must be non-null and may
                    // already hold data.
                    dt.Load(csv);
                }
            }
        }

        /// <summary>
        /// Writes objects of type <typeparamref name="T" /> decorated with <see cref="CsvColumnAttribute"/> column index and name definitions to a CSV file.
        /// </summary>
        /// <typeparam name="T">object type</typeparam>
        /// <param name="items">Items of <typeparamref name="T"/> to write</param>
        /// <param name="outputFilePathName">Output file path and name</param>
        /// <param name="append">When true append, otherwise create new file</param>
        /// <param name="outputColumnNameInFirstRow">When true output a header row with the names of the output columns</param>
        /// <param name="delimiter">Column delimiter</param>
        /// <param name="outputTextQualifier">When true qualify any output values that are strings with a " - required if the delimiter is a character than occurs in the string values being written e.g. "abc,def"</param>
        public static void SaveAsCsv<T>(this IEnumerable<T> items, string outputFilePathName, bool append, bool outputColumnNameInFirstRow, string delimiter, bool outputTextQualifier, Encoding encoding) where T : class
        {
            items.SaveAsCsv(outputFilePathName, append, outputColumnNameInFirstRow, delimiter, outputTextQualifier, DefaultEscapeCharacter, DefaultCharactersToEscape, encoding);
        }

        /// <summary>
        /// Writes objects of type <typeparamref name="T" /> decorated with <see cref="CsvColumnAttribute"/> column index and name definitions to a CSV file.
        /// <para>Newly created file defaults to UTF16 encoding. If appending to an existing utf16 file pass the outputFile's encoding as a parameter</para>
        /// </summary>
        /// <typeparam name="T">object type</typeparam>
        /// <param name="items">Items of <typeparamref name="T"/> to write</param>
        /// <param name="outputFilePathName">Output file path and name</param>
        /// <param name="encoding">The encoding of the file when writing. Note appending to a file with this encoding can result in an unparsable output</param>
        public static void SaveAsCsv<T>(this IEnumerable<T> items, string outputFilePathName, Encoding encoding) where T : class
        {
            items.SaveAsCsv(outputFilePathName, false, true, DefaultDelimiter, true, DefaultEscapeCharacter, DefaultCharactersToEscape, encoding);
        }

        /// <summary>
        /// Writes objects of type <typeparamref name="T" /> decorated with <see cref="CsvColumnAttribute"/> column index and name definitions to a CSV file.
        /// <para>Newly created file defaults to UTF16 encoding. If appending to an existing utf16 file pass the outputFile's encoding as a parameter</para>
        /// </summary>
        /// <typeparam name="T">object type</typeparam>
        /// <param name="items">Items of <typeparamref name="T"/> to write</param>
        /// <param name="outputFilePathName">Output file path and name</param>
        public static void SaveAsCsv<T>(this IEnumerable<T> items, string outputFilePathName) where T : class
        {
            // Encoding.Unicode is UTF-16 little-endian, so a new file starts with its byte-order
            // mark.
            items.SaveAsCsv(outputFilePathName, false, true, DefaultDelimiter, true, DefaultEscapeCharacter, DefaultCharactersToEscape, Encoding.Unicode);
        }

        /// <summary>
        /// Writes objects of type <typeparamref name="T" /> decorated with <see cref="CsvColumnAttribute"/> column index and name definitions to a CSV file.
        /// <para>Newly created file defaults to UTF16 encoding. If appending to an existing utf16 file pass the outputFile's encoding as a parameter</para>
        /// </summary>
        /// <typeparam name="T">object type</typeparam>
        /// <param name="items">Items of <typeparamref name="T"/> to write</param>
        /// <param name="outputFilePathName">Output file path and name</param>
        /// <param name="append">When true append, otherwise create new file</param>
        /// <param name="outputColumnNameInFirstRow">When true output a header row with the names of the output columns</param>
        /// <param name="delimiter">Column delimiter</param>
        public static void SaveAsCsv<T>(this IEnumerable<T> items, string outputFilePathName, bool append, bool outputColumnNameInFirstRow, string delimiter) where T : class
        {
            items.SaveAsCsv(outputFilePathName, append, outputColumnNameInFirstRow, delimiter, true, DefaultEscapeCharacter, DefaultCharactersToEscape, Encoding.Unicode);
        }

        /// <summary>
        /// Writes objects of type <typeparamref name="T" /> decorated with <see cref="CsvColumnAttribute"/> column index and name definitions to a CSV file.
        /// <para>Newly created file defaults to UTF16 encoding. If appending to an existing utf16 file pass the outputFile's encoding as a parameter</para>
        /// </summary>
        /// <typeparam name="T">object type</typeparam>
        /// <param name="items">Items of <typeparamref name="T"/> to write</param>
        /// <param name="outputFilePathName">Output file path and name</param>
        /// <param name="append">When true append, otherwise create new file</param>
        /// <param name="outputColumnNameInFirstRow">When true output a header row with the names of the output columns</param>
        /// <param name="delimiter">Column delimiter</param>
        /// <param name="outputTextQualifier">When true qualify any output values that are strings with a " - required if the delimiter is a character than occurs in the string values being written e.g. "abc,def"</param>
        /// <param name="escape">Escape character used when escaping characters in strings</param>
        /// <param name="charactersToEscape">Characters to escape when enclosed in a string field</param>
        /// <param name="encoding">File encoding</param>
        public static void SaveAsCsv<T>(this IEnumerable<T> items, string outputFilePathName, bool append, bool outputColumnNameInFirstRow, string delimiter, bool outputTextQualifier, char escape, char[] charactersToEscape, Encoding encoding) where T : class
        {
            // A false append truncates any existing file. A true append writes after the existing
            // bytes in the given encoding.
            using (var sw = new StreamWriter(outputFilePathName, append, encoding))
            {
                items.SaveAsCsv(sw, append, outputColumnNameInFirstRow, delimiter, outputTextQualifier, escape, charactersToEscape, encoding);
            }
        }

        /// <summary>
        /// Writes objects of type <typeparamref name="T" /> decorated with <see cref="CsvColumnAttribute"/> column index and name definitions to a CSV file.
        /// <para>Newly created file defaults to UTF16 encoding. If appending to an existing utf16 file pass the outputFile's encoding as a parameter</para>
        /// </summary>
        /// <typeparam name="T">object type</typeparam>
        /// <param name="items">Items of <typeparamref name="T"/> to write</param>
        /// <param name="append">When true append, otherwise create new file</param>
        /// <param name="outputColumnNameInFirstRow">When true output a header row with the names of the output columns</param>
        /// <param name="delimiter">Column delimiter</param>
        /// <param name="outputTextQualifier">When true qualify any output values that are strings with a " - required if the delimiter is a character than occurs in the string values being written e.g. "abc,def"</param>
        /// <param name="escape">Escape character used when escaping characters in strings</param>
        /// <param name="charactersToEscape">Characters to escape when enclosed in a string field</param>
        /// <param name="encoding">File encoding</param>
        public static void SaveAsCsv<T>(this IEnumerable<T> items, StreamWriter streamWriter, bool append, bool outputColumnNameInFirstRow, string delimiter, bool outputTextQualifier, char escape, char[] charactersToEscape, Encoding encoding) where T : class
        {
            // Sorting by Index fixes the column order for both the header and every data row.
            var columns = GetColumns<T>().OrderBy(x => x.Value.Index).ToList();
            string output = null;

            // The header is written whenever requested, even when appending, so an appended file
            // gains another header row.
            if (outputColumnNameInFirstRow)
            {
                for (var i = 0; i < columns.Count; i++)
                {
                    var ca = columns[i].Value;
                    // Header names are always wrapped in double quotes, whatever
                    // outputTextQualifier says, and are written without escaping.
                    output += DefaultQuoteCharacter + ca.Name + DefaultQuoteCharacter;
                    if (i != columns.Count - 1)
                    {
                        output += delimiter;
                    }
                }
                streamWriter.WriteLine(output);
            }

            foreach (var item in items)
            {
                // Reset per row so each line holds only this item's values. With no columns the
                // writer gets null and emits an empty line.
                output = null;
                var arrValues = columns
                    .Select(x => ToCsvValue(x.Key.GetValue(item, null), outputTextQualifier, escape, charactersToEscape))
                    .ToArray();
                for (var i = 0; i < arrValues.Length; i++)
                {
                    output += arrValues[i];
                    if (i != arrValues.Length - 1)
                    {
                        output += delimiter;
                    }
                }

                streamWriter.WriteLine(output);
            }

            // Closing here also closes the caller's writer and its stream, so nothing more can be
            // written through it afterwards.
            streamWriter.Flush();
            streamWriter.Close();
        }

        public static Dictionary<PropertyInfo, CsvColumnAttribute> GetColumns<T>()
        {
            var result = new Dictionary<PropertyInfo, CsvColumnAttribute>();

            // Inherited class attributes count too, so subclasses of a marked base also export
            // every public property.
            var classAttribute = typeof(T).GetCustomAttribute<CsvRowAttribute>(true);

            // Only public properties are returned. Their order is not guaranteed, which matters
            // for automatic indexing.
            var props = typeof(T).GetProperties();

            for (var i = 0; i < props.Length; i++)
            {
                var prop = props[i];
                var columnAttribute = prop.GetCustomAttribute<CsvColumnAttribute>(true);

                // Without the class attribute, only properties carrying their own column attribute
                // become columns.
                if (columnAttribute != null || classAttribute != null)
                {
                    if (columnAttribute == null)
                    {
                        // Properties without their own attribute take the next index after the
                        // highest one assigned so far. With explicit indexes 0 and 2 already seen,
                        // the next is 3. Because this depends on the order GetProperties returns,
                        // a later explicit index can collide with an automatic one and throw
                        // below.
                        var nextIndex = result.Any() ? result.Max(x => x.Value.Index) + 1 : 0;
                        columnAttribute = new CsvColumnAttribute(nextIndex);
                    }

                    // Duplicate indexes are rejected rather than resolved, so two properties can
                    // never share an output position.
                    if (result.Any(x => x.Value?.Index == columnAttribute.Index))
                    {
                        throw new Exception($"CSV column index {columnAttribute.Index} of property '{typeof(T).FullName}.{prop.Name}' already defined for property '{result.Single(x => x.Value?.Index == columnAttribute.Index).Key.Name}'");
                    }

                    if (string.IsNullOrEmpty(columnAttribute.Name))
                    {
                        columnAttribute.Name = prop.Name;
                    }

                    // Names are compared after defaulting to the property name, so an explicit
                    // name equal to another property's name also throws.
                    if (result.Any(x => x.Value?.Name == columnAttribute.Name))
                    {
                        throw new Exception("CSV column name " + columnAttribute.Name + " of property '" + typeof(T).FullName + "." + prop.Name + "' already defined for property '" + result.Single(x => x.Value?.Name == columnAttribute.Name).Key.Name + "'");
                    }

                    result[prop] = columnAttribute;
                }
            }

            // Indexes must form an unbroken run but need not start at zero. 1,2,3 passes while 0,2
            // throws. An empty or single-column set always passes.
            var sortedIndexes = result.Select(x => x.Value.Index).OrderBy(x => x).ToList();

            // Pairs each index with its successor, so any gap or repeat between neighbours fails.
            if (!sortedIndexes.Zip(sortedIndexes.Skip(1), (a, b) => a + 1 == b).All(x => x))
            {
                throw new Exception("CSV column index values are not sequential.");
            }

            return result;
        }

        /// <summary>
        /// Backslash, comma and double quote, matching the default escape, delimiter and quote
        /// characters.
        /// </summary>
        private static readonly char[] DefaultCharactersToEscape = new char[] { '\\', ',', '"' };
    }
}
