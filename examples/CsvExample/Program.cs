// Reads the CSV file named on the command line (header row, ',' delimiter) into a DataTable and into
// Element objects, prints both, and writes the objects back as CSV to standard output.
using System;
using System.Data;
using System.IO;
using System.Linq;
using CsvHelper;

class Element
{
    [CsvColumn(0)] public int Number { get; set; }
    [CsvColumn(1)] public string Symbol { get; set; }
    [CsvColumn(2)] public string Name { get; set; }
    [CsvColumn(3, Name = "Atomic mass")] public double AtomicMass { get; set; }
    [CsvColumn(4)] public string Note { get; set; }
}

static class Program
{
    static void Main(string[] args)
    {
        var table = CsvExtensionMethods.Csv2DataTable(args[0], true, ',');
        Console.WriteLine("DataTable: " + string.Join(" | ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
        foreach (DataRow row in table.Rows)
            Console.WriteLine("  " + string.Join(" | ", row.ItemArray));

        var elements = CsvExtensionMethods.Csv2DataTable<Element>(args[0], true, ',', '"', '\\', '#');
        Console.WriteLine("Objects:");
        foreach (var e in elements)
            Console.WriteLine($"  {e.Number} {e.Symbol} {e.Name} {e.AtomicMass} {e.Note}");

        Console.WriteLine("CSV:");
        elements.SaveAsCsv(new StreamWriter(Console.OpenStandardOutput()), false, true, ",", true, '\\',
            new[] { '\\', ',', '"' }, null);
    }
}
