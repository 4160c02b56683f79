// Stands in for LumenWorks.Framework.IO.Csv (LumenWorks CSV reader), which no package registry here serves.
// A small working CSV reader: only the constructor CsvHelper.CsvExtensionMethods calls and the IDataReader
// members DataTable.Load uses. It parses quoted fields, escaped characters, comment lines and a header row.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace LumenWorks.Framework.IO.Csv
{
    public enum ValueTrimmingOptions
    {
        None,
        UnquotedOnly,
        QuotedOnly,
        All
    }

    public class CsvReader : IDataReader
    {
        private readonly TextReader _reader;
        private readonly char _delimiter, _quote, _escape, _comment;
        private readonly ValueTrimmingOptions _trimming;
        private readonly string _nullValue;
        private string[] _names;
        private string[] _pending;
        private string[] _fields;
        private int _record;

        public CsvReader(TextReader reader, bool hasHeaders, char delimiter, char quote, char escape, char comment,
            ValueTrimmingOptions trimmingOptions, string nullValue)
        {
            _reader = reader;
            _delimiter = delimiter;
            _quote = quote;
            _escape = escape;
            _comment = comment;
            _trimming = trimmingOptions;
            _nullValue = nullValue;

            var first = ReadRecord() ?? new string[0];
            if (hasHeaders)
            {
                _names = first;
            }
            else
            {
                _pending = first.Length > 0 ? first : null;
                _names = new string[first.Length];
                for (var i = 0; i < first.Length; i++)
                    _names[i] = "Column" + (i + 1);
            }
        }

        public int FieldCount => _names.Length;

        public bool IsClosed { get; private set; }

        public bool Read()
        {
            _fields = _pending ?? ReadRecord();
            _pending = null;
            if (_fields == null)
                return false;
            _record++;
            // A record whose field count differs from the header's throws InvalidDataException
            // here, unlike LumenWorks, which by default throws its own MalformedCsvException.
            if (_fields.Length != _names.Length)
                throw new InvalidDataException(
                    $"CSV record {_record} has {_fields.Length} fields, expected {_names.Length}.");
            return true;
        }

        public bool NextResult() => false;

        public string GetName(int i) => _names[i];

        public Type GetFieldType(int i) => typeof(string);

        public bool IsDBNull(int i) => _nullValue != null && _fields[i] == _nullValue;

        public object GetValue(int i) => IsDBNull(i) ? DBNull.Value : (object)_fields[i];

        public int GetValues(object[] values)
        {
            var n = Math.Min(values.Length, _fields.Length);
            for (var i = 0; i < n; i++)
                values[i] = GetValue(i);
            return n;
        }

        /// <summary>
        /// Here this gives null, unlike LumenWorks, which builds a schema table with a row for each
        /// column.
        /// </summary>
        public DataTable GetSchemaTable() => null;

        public void Close() => IsClosed = true;

        public void Dispose() => Close();

        // Reads one record: a list of fields, or null at the end of the input. Skips empty and comment lines.
        private string[] ReadRecord()
        {
            int c;
            while ((c = _reader.Peek()) == '\r' || c == '\n' || c == _comment)
            {
                if (c == _comment)
                    _reader.ReadLine();
                else
                    _reader.Read();
            }
            if (c == -1)
                return null;

            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false, inQuotes = false;
            while (true)
            {
                c = _reader.Read();
                if (inQuotes)
                {
                    if (c == -1)
                        throw new InvalidDataException($"CSV record {_record + 1} ends inside a quoted field.");
                    if (c == _escape && (_escape != _quote || _reader.Peek() == _quote) && _reader.Peek() != -1)
                        field.Append((char)_reader.Read());
                    else if (c == _quote)
                        inQuotes = false;
                    else
                        field.Append((char)c);
                }
                else if (c == _quote && field.Length == 0 && !quoted)
                {
                    quoted = inQuotes = true;
                }
                else if (c == _escape && _escape != _quote && _reader.Peek() != -1)
                {
                    field.Append((char)_reader.Read());
                }
                else if (c == _delimiter || c == '\r' || c == '\n' || c == -1)
                {
                    fields.Add(Trim(field.ToString(), quoted));
                    field.Clear();
                    quoted = false;
                    if (c == _delimiter)
                        continue;
                    if (c == '\r' && _reader.Peek() == '\n')
                        _reader.Read();
                    return fields.ToArray();
                }
                else if (!quoted)
                {
                    field.Append((char)c);
                }
            }
        }

        private string Trim(string value, bool quoted)
        {
            var trim = _trimming == ValueTrimmingOptions.All ||
                       (quoted ? _trimming == ValueTrimmingOptions.QuotedOnly : _trimming == ValueTrimmingOptions.UnquotedOnly);
            return trim ? value.Trim() : value;
        }

        // Members DataTable.Load does not use.
        public int Depth => throw new NotSupportedException();
        public int RecordsAffected => throw new NotSupportedException();
        /// <summary>
        /// Here both indexers throw, unlike LumenWorks, whose indexers return the current record's
        /// field as a string, by position or by header name.
        /// </summary>
        public object this[int i] => throw new NotSupportedException();
        public object this[string name] => throw new NotSupportedException();
        /// <summary>
        /// Here this throws, unlike LumenWorks, which gives the position of the named header.
        /// </summary>
        public int GetOrdinal(string name) => throw new NotSupportedException();
        public string GetDataTypeName(int i) => throw new NotSupportedException();
        public string GetString(int i) => throw new NotSupportedException();
        public bool GetBoolean(int i) => throw new NotSupportedException();
        public byte GetByte(int i) => throw new NotSupportedException();
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
        public char GetChar(int i) => throw new NotSupportedException();
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
        public IDataReader GetData(int i) => throw new NotSupportedException();
        public DateTime GetDateTime(int i) => throw new NotSupportedException();
        public decimal GetDecimal(int i) => throw new NotSupportedException();
        public double GetDouble(int i) => throw new NotSupportedException();
        public float GetFloat(int i) => throw new NotSupportedException();
        public Guid GetGuid(int i) => throw new NotSupportedException();
        public short GetInt16(int i) => throw new NotSupportedException();
        public int GetInt32(int i) => throw new NotSupportedException();
        public long GetInt64(int i) => throw new NotSupportedException();
    }
}
