// Runs the SQL script named on the command line against the database of the connection string (creating the
// database when it doesn't exist), then prints the schema and the rows of each table.
using System;
using System.Data;
using System.Linq;

static class Program
{
    static void Main(string[] args)
    {
        var db = new OleDbHelper.OleDbHelper(args[0]) { DisplayRetryDialogs = false, DetailedLogging = false };
        if (!db.DatabaseExists())
            db.CreateDatabase();
        db.RunSqlFile(args[1]);

        foreach (DataTable table in db.GetDataSet().Tables)
        {
            Console.WriteLine($"{table.TableName} (primary key: {string.Join(", ", table.PrimaryKey.Select(c => c.ColumnName))})");
            foreach (DataColumn c in table.Columns)
                Console.WriteLine($"  {c.ColumnName} {c.DataType.Name}{(c.AutoIncrement ? " identity" : "")}{(c.AllowDBNull ? "" : " not null")}");
            foreach (DataRow row in table.Rows)
                Console.WriteLine("  | " + string.Join(" | ", row.ItemArray));
        }
    }
}
