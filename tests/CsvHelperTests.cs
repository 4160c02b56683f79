/*
 * Exercises CsvExtensionMethods in four ways: reading data/001/elements.csv into a DataTable or
 * into typed objects, writing objects with SaveAsCsv to a path or a StreamWriter, the column
 * checks of GetColumns, and a write-then-read round trip of a value holding the delimiter, quote
 * and escape characters. The nested classes set the column mapping through CsvColumn and CsvRow
 * attributes. Each test writes into its own temporary folder, which Dispose deletes.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using CsvHelper;
using Xunit;

namespace Tests
{
    public class CsvHelperTests : IDisposable
    {
        private static readonly string Elements =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "001", "elements.csv");

        private readonly string _dir =
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "csvtests-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Columns are mapped by header name. Mass takes the "Atomic mass" column through its
        /// attribute, Number and Note match by property name, and the file's Symbol and Name
        /// columns have no property.
        /// </summary>
        public class Element
        {
            public int Number { get; set; }
            [CsvColumn(0, Name = "Atomic mass")] public double Mass { get; set; }
            public string Note { get; set; }
        }

        /// <summary>
        /// Columns are written in index order, so Name comes before X, which is written under the
        /// header Value. NotWritten has no attribute and is left out of the output.
        /// </summary>
        public class Indexed
        {
            [CsvColumn(1, Name = "Value")] public double X { get; set; }
            [CsvColumn(0)] public string Name { get; set; }
            public int NotWritten { get; set; }
        }

        /// <summary>
        /// With CsvRow on the class, properties without CsvColumn are still written, Name then
        /// Count, as the expected b;2 shows.
        /// </summary>
        [CsvRow]
        public class Row
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        public class DuplicateIndex
        {
            [CsvColumn(0)] public string A { get; set; }
            [CsvColumn(0)] public string B { get; set; }
        }

        /// <summary>
        /// Indexes 0 and 2 leave a gap at 1, which GetColumns rejects as not sequential.
        /// </summary>
        public class IndexGap
        {
            [CsvColumn(0)] public string A { get; set; }
            [CsvColumn(2)] public string B { get; set; }
        }

        [Fact]
        public void Csv2DataTable_ReadsFileWithAndWithoutHeaders()
        {
            var table = CsvExtensionMethods.Csv2DataTable(Elements, true, ',');
            Assert.Equal(new[] { "Number", "Symbol", "Name", "Atomic mass", "Note" },
                table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(3, table.Rows.Count);
            Assert.Equal(new object[] { "1", "H", "Hydrogen", "1.008", "lightest, most abundant" }, table.Rows[0].ItemArray);
            Assert.Equal("named after \"helios\"", table.Rows[1]["Note"]);

            var noHeaders = CsvExtensionMethods.Csv2DataTable(Elements, false, ',');
            // Without headers the header line is read as data, giving four rows with "Atomic mass"
            // in column 3 of the first row.
            Assert.Equal(4, noHeaders.Rows.Count);
            Assert.Equal("Atomic mass", noHeaders.Rows[0][3]);
        }

        [Fact]
        public void Csv2DataTableOfT_FillsPropertiesByColumnNameOrPropertyName()
        {
            var elements = CsvExtensionMethods.Csv2DataTable<Element>(Elements, true, ',', '"', '\\', '#');

            Assert.Equal(new[] { 1, 2, 6 }, elements.Select(e => e.Number));
            Assert.Equal(4.0026, elements[1].Mass);
            Assert.Equal("lightest, most abundant", elements[0].Note);
        }

        [Fact]
        public void SaveAsCsv_WritesIndexedColumnsToPathAndRowPropertiesToStreamWriter()
        {
            var path = Path.Combine(_dir, "indexed.csv");
            new[] { new Indexed { Name = "a", X = 1.5, NotWritten = 7 } }.SaveAsCsv(path);
            Assert.Equal(new[] { "\"Name\",\"Value\"", "\"a\",1.5" }, File.ReadAllLines(path));

            var rowsPath = Path.Combine(_dir, "rows.csv");
            // With these arguments no header line and no text qualifiers are written, and ;
            // separates the fields.
            new[] { new Row { Name = "b", Count = 2 }, new Row { Name = "c", Count = 3 } }
                .SaveAsCsv(new StreamWriter(rowsPath), false, false, ";", false, '\\', new[] { '\\' }, Encoding.UTF8);
            Assert.Equal(new[] { "b;2", "c;3" }, File.ReadAllLines(rowsPath));
        }

        [Fact]
        public void GetColumns_RejectsDuplicateAndNonSequentialIndexes()
        {
            Assert.Contains("already defined", Assert.Throws<Exception>(() => CsvExtensionMethods.GetColumns<DuplicateIndex>()).Message);
            Assert.Contains("not sequential", Assert.Throws<Exception>(() => CsvExtensionMethods.GetColumns<IndexGap>()).Message);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SaveAsCsv_ValueWithDelimiterQuoteAndEscapeReadsBackIntact(bool outputTextQualifier)
        {
            var path = Path.Combine(_dir, "roundtrip.csv");
            // The name holds the delimiter, quotes and the backslash escape. It must read back
            // unchanged whether or not the fields are written with text qualifiers.
            var name = "x, \"y\" \\z";
            new[] { new Row { Name = name, Count = 1 } }.SaveAsCsv(path, false, true, ",", outputTextQualifier, Encoding.UTF8);

            var rows = CsvExtensionMethods.Csv2DataTable<Row>(path, true, ',', '"', '\\', '#');

            Assert.Equal(name, Assert.Single(rows).Name);
        }
    }
}
