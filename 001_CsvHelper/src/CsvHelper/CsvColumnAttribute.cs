/*
 * Marks a property with a column index and an optional column name; the table-to-object mapping
 * matches only the name.
 */
using System;

namespace CsvHelper
{
    [AttributeUsage(AttributeTargets.Property)]
    public class CsvColumnAttribute : Attribute
    {
        public CsvColumnAttribute(uint index)
        {
            Index = index;
        }

        public string Name { get; set; }

        public uint Index { get; set; }
    }
}
