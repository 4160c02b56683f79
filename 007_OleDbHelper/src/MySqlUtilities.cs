/*
 * Runs the MySQL command-line tools stored next to the executing assembly to back up a MySQL
 * database, export its schema or restore it from a script. Connection details come from the public
 * properties, which are read by every method. Each call builds an argument string, with values
 * passed through QuoteArgument, and starts the tool through ProcessHelper. RestoreDatabase uses
 * OleDbHelper to drop and recreate the database, then feeds the input file to mysql.exe.
 */
using Microsoft.Extensions.Logging;

namespace OleDbHelper;

using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using ProcessHelper;

public class MySqlUtilities
{
    private readonly ILogger? logger;

    public MySqlUtilities(ILogger? logger = null)
    {
        // The tools are looked up in the same folder as this assembly; if that folder cannot be
        // determined, OleDbHelperException is thrown.
        var directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (directoryName == null)
        {
            throw new OleDbHelperException("Failed to get directory name");
        }

        MySqlDumpExeFile = Path.Combine(directoryName, "mysqldump.exe");
        MySqlExeFile = Path.Combine(directoryName, "mysql.exe");
        this.logger = logger;
    }

    public string? ServerAddress { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? DatabaseName { get; set; }

    private string? MySqlDumpExeFile { get; set; }
    private string? MySqlExeFile { get; set; }

    public void BackupDatabase(string? outputFile)
    {
        // The result file is always wrapped in double quotes, while host, user, password and
        // database name are quoted only when QuoteArgument needs to.
        var arguments =
            $"--column-statistics=0 --result-file=\"{outputFile}\" --single-transaction --routines --triggers --host={QuoteArgument(ServerAddress)} --user={QuoteArgument(Username)} --password={QuoteArgument(Password)} {QuoteArgument(DatabaseName)}";
        Dump(arguments);
    }

    public void RunSqlFile(string? inputFile)
    {
        var arguments = $"--host={QuoteArgument(ServerAddress)} --user={QuoteArgument(Username)} --password={QuoteArgument(Password)} {QuoteArgument(DatabaseName)}";
        // The script reaches mysql.exe through standard input from the file, not as a command-line
        // argument.
        var ph = new ProcessHelper(MySqlExeFile, arguments)
        {
            StandardInputFilePath = inputFile
        };
        ph.StartProcess();
    }

    public void RestoreDatabase(string inputFile, bool displayRetryDialogs)
    {
        var oleDbHelper = new OleDbHelper(
            OleDbHelper.BuildConnectionString("mysqlprov", ServerAddress, DatabaseName, null, Username, Password,
                false), logger)
        {
            DisplayRetryDialogs = displayRetryDialogs
        };
        // An existing database is deleted first, so the script runs against a freshly created
        // empty database.
        if (oleDbHelper.DatabaseExists())
        {
            oleDbHelper.DeleteDatabase();
        }

        oleDbHelper.CreateDatabase();
        RunSqlFile(inputFile);
    }

    public void ExportSchema(string? outputFile)
    {
        var arguments =
            $"--column-statistics=0 --no-data --add-drop-table=false --host={QuoteArgument(ServerAddress)} --user={QuoteArgument(Username)} --password={QuoteArgument(Password)} {QuoteArgument(DatabaseName)} --result-file=\"{outputFile}\" ";
        Dump(arguments);
    }

    private void Dump(string arguments)
    {
        var ph = new ProcessHelper(MySqlDumpExeFile, arguments);
        ph.StartProcess();
    }

    private static string QuoteArgument(string? value)
    {
        // Values with no space, tab or double quote are returned unchanged, with null becoming an
        // empty string. Other values are wrapped in quotes: backslashes before a quote are doubled
        // and the quote is escaped, and trailing backslashes are doubled so they cannot escape the
        // closing quote. For example, a b\ becomes "a b\\".
        if (string.IsNullOrEmpty(value) || value!.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
        {
            return value ?? string.Empty;
        }

        var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
        escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return "\"" + escaped + "\"";
    }
}
