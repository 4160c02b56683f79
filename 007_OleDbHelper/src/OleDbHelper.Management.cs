/*
 * Builds connection strings and small SQL fragments, runs SQL with retries, and manages whole
 * databases: it creates, backs up, restores, moves and grants access to them. Most instance
 * methods branch on the lowercased Provider string. Each branch runs T-SQL, MySQL utilities or
 * plain file copies, and an unknown provider raises OleDbHelperException. The Execute methods open
 * a connection only when needed and close it only if they opened it. PersistentConnection is
 * shared state that callers reuse between calls. Some steps must run in order: MoveDatabase closes
 * the persistent connection before it detaches the source, and CreateDatabase runs the CREATE
 * statement before it sets AUTO_SHRINK and AUTO_CLOSE.
 */
using System;
using System.IO;
using System.Linq;
using ADODB;
using ADOX;
using CustomXmlSerializer;
using MySql.Data.MySqlClient;
using ProcessHelper;
using ServiceController;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Security.Principal;
using System.Windows.Forms;
using System.Data;
using System.Dynamic;
using FileSystemHelper;
using ZetaLongPaths;


namespace OleDbHelper
{
    using Microsoft.Extensions.Logging;
    using System.Data.OleDb;
    using System.Data.SQLite;

    public partial class OleDbHelper : MarshalByRefObject
    {
        /// <summary>
        /// Passes true as the first flag to the full BuildConnectionString overload, with no extra
        /// options. disableConnectionPooling defaults to false here, while both provider-less
        /// variants default it to true.
        /// </summary>
        public static string BuildConnectionString(string provider, string serverAddress,
            string databaseName,
            string security, string username, string password, bool disableConnectionPooling = false)
        {
            return BuildConnectionString(true, provider, serverAddress, databaseName, security, username, password,
                disableConnectionPooling, false, null);
        }

        /// <summary>
        /// Differs from BuildConnectionString only in three ways: it passes false as the first
        /// flag, defaults disableConnectionPooling to true, and forwards
        /// alwaysIncludeIntegratedSecurity instead of always passing false.
        /// </summary>
        public static string BuildProviderLessConnectionString(string provider, string serverAddress,
            string databaseName,
            string security, string username, string password, bool disableConnectionPooling = true,
            bool alwaysIncludeIntegratedSecurity = false)
        {
            return BuildConnectionString(false, provider, serverAddress, databaseName, security, username, password,
                disableConnectionPooling, alwaysIncludeIntegratedSecurity, null);
        }

        /// <summary>
        /// Adds provider-specific keys to the option dictionary, then builds with the same false
        /// first flag as the provider-less variant. alwaysIncludeIntegratedSecurity is always false
        /// here.
        /// </summary>
        public static string BuildEntityFrameworkProviderConnectionString(string provider, string serverAddress,
            string databaseName,
            string security, string username, string password, bool disableConnectionPooling = true,
            Dictionary<string, string> additionalConnectionOptions = null)
        {
            // A null argument becomes a fresh dictionary so the Add calls below have a target. A
            // non-null dictionary from the caller is modified in place and keeps the added entries
            // afterwards.
            if (additionalConnectionOptions == null)
            {
                additionalConnectionOptions = new Dictionary<string, string>();
            }

            // Matching uses the lowercased provider, so "MSSQL" and "Microsoft.Data.SqlClient"
            // both fall into the first group. Any provider not listed gets no extra options.
            switch (provider.ToLower())
            {
                case "mssql":
                case "system.data.sqlclient":
                case "microsoft.data.sqlclient":
                    // Dictionary.Add throws ArgumentException when the caller already supplied a
                    // "MultipleActiveResultSets" or "App" key with the same spelling.
                    additionalConnectionOptions.Add("MultipleActiveResultSets", "True");
                    additionalConnectionOptions.Add("App", "EntityFramework");
                    break;
                case "sqlite":
                case "system.data.sqlite.ef6":
                    // The same duplicate-key rule applies to "useutf16encoding" for the two SQLite
                    // provider names.
                    additionalConnectionOptions.Add("useutf16encoding", "True");
                    break;
            }

            return BuildConnectionString(false, provider, serverAddress, databaseName, security, username, password,
                disableConnectionPooling, false, additionalConnectionOptions);
        }

        /// <summary>
        /// A factory that forwards every argument unchanged to the constructor, including the
        /// optional file-permission and server credential settings.
        /// </summary>
        public static OleDbHelper Create(string connectionString, bool grantPermissionsOnDatabaseFiles = false,
            string databaseServiceUsername = null, string serverDomain = null, string serverUsername = null,
            string serverPassword = null, ILogger logger = null)
        {
            return new OleDbHelper(connectionString, grantPermissionsOnDatabaseFiles, databaseServiceUsername,
                serverDomain,
                serverUsername, serverPassword, logger);
        }

        public static string GetSqlAsStoredProcedure(string storedProcedureName, string sql)
        {
            string[] procCommands = new string[]
            {
                string.Format("CREATE PROCEDURE {0}", storedProcedureName),
                "@ReturnCode int OUT",
                "AS",
                "BEGIN",
                "SET LANGUAGE us_english",
                sql,
                "END",
            };

            // The lines are joined with Environment.NewLine, so sql is embedded verbatim and its
            // own line breaks stay as they are.
            return string.Join(Environment.NewLine, procCommands);
        }

        /// <summary>
        /// Returns the quote to put around a literal of the given CLR type name. For example,
        /// "System.String" and "System.DateTime" give "'", while "System.Int32" or an unknown name
        /// gives an empty string, so that value is written bare.
        /// </summary>
        public static string GetSqlDelimiter(string dataType)
        {
            string sqlDelimiter = string.Empty;
            switch (dataType)
            {
                case "System.Char":
                case "System.String":
                case "System.DateTime":
                case "System.TimeSpan":
                    sqlDelimiter = "'";
                    break;
            }

            return sqlDelimiter;
        }

        /// <summary>
        /// Brackets column names that would otherwise break a statement. "Password" and "General"
        /// are always bracketed, and any other name only when it contains a space. For example,
        /// "Order Date" becomes "[Order Date]" and "Name" is returned unchanged.
        /// </summary>
        public static string PrepareColumn(string columnName)
        {
            switch (columnName)
            {
                case "Password":
                    columnName = "[Password]";
                    break;
                case "General":
                    columnName = "[General]";
                    break;
                default:
                    // Only a plain space triggers bracketing. Names with other special characters,
                    // or names that already carry brackets, are returned as given.
                    if (columnName.IndexOf(" ", StringComparison.Ordinal) >= 0)
                    {
                        columnName = "[" + columnName + "]";
                    }

                    break;
            }

            return columnName;
        }

        public static string PrepareValue(string value)
        {
            // Doubles single quotes so the value can sit inside a quoted SQL literal; for example,
            // "it's" becomes "it''s". BackupDatabase uses this for the backup file path.
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Rewrites a sqlcmd-style script file on disk, step by step. It removes the sqlcmd
        /// directives and fills in the two variables; the database name is taken from the argument
        /// and the enabled flag becomes "True".
        /// </summary>
        public static void UpdateForCompatibility(string sqlFilePath, string databaseName)
        {
            FileSystemHelper.FileSystemHelper.FindAndReplace(sqlFilePath, ":setvar", string.Empty);
            FileSystemHelper.FileSystemHelper.FindAndReplace(sqlFilePath, ":on error exit", string.Empty);
            FileSystemHelper.FileSystemHelper.FindAndReplace(sqlFilePath, "$(DatabaseName)", databaseName, false);
            FileSystemHelper.FileSystemHelper.FindAndReplace(sqlFilePath, "$(__IsSqlCmdEnabled)", "True", false);
            // These two rules strip the N prefix from string literals that follow a space or an
            // opening parenthesis.
            FileSystemHelper.FileSystemHelper.FindAndReplace(sqlFilePath, " n'", " '", false, true);
            FileSystemHelper.FileSystemHelper.FindAndReplace(sqlFilePath, "(n'", "('", false, true);
            // Runs after the two prefix removals, so an sp_executesql argument ends up with the N
            // prefix whatever the earlier rules did to it.
            FileSystemHelper.FileSystemHelper.FindAndReplace(sqlFilePath, "sp_executesql '", "sp_executesql N'", false, true);
            // Removes the "drop database" and "create database" texts, so running the script no
            // longer drops or creates the database.
            FileSystemHelper.FileSystemHelper.FindAndReplace(sqlFilePath, "drop database", string.Empty);
            FileSystemHelper.FileSystemHelper.FindAndReplace(sqlFilePath, "create database", string.Empty);
        }

        /// <summary>
        /// Forwards to the overload that takes only the options dictionary; the same rules apply,
        /// including that entries are added to a non-null dictionary.
        /// </summary>
        public string GetEntityFrameworkProviderConnectionString(
            Dictionary<string, string> additionalConnectionOptions)
        {
            return BuildEntityFrameworkProviderConnectionString(additionalConnectionOptions);
        }

        /// <summary>
        /// Returns false and does nothing when HasPersistentConnection is already true. Otherwise
        /// it ends with the persistent connection opened and returns true.
        /// </summary>
        public bool EstablishPersistentConnection()
        {
            if (this.HasPersistentConnection)
            {
                return false;
            }

            // Closes any existing connection object before reopening it. A non-null
            // PersistentConnection is reused rather than replaced, so a new one is created from
            // OleDbConnectionString only the first time.
            ClosePersistentConnection();
            if (this.PersistentConnection == null)
            {
                this.PersistentConnection = CreateConnection(OleDbConnectionString);
            }

            // The open is wrapped in RetryAction with the configured retry count and wait, and its
            // message asks the user to close external connections, which can block opening.
            RetryAction(() => OpenConnection(this.PersistentConnection), NumberOfRetries, WaitRetriesInSeconds,
                "Failed to open database", "Failed to open database.  Please close all external connections to the database and then try again.");
            return true;
        }

        /// <summary>
        /// Returns false when no connection object exists yet; otherwise it returns whatever
        /// CloseConnection reports.
        /// </summary>
        public bool ClosePersistentConnection()
        {
            if (this.PersistentConnection == null)
            {
                return false;
            }

            return CloseConnection(this.PersistentConnection);
        }

        /// <summary>
        /// Treats two helpers as the same database when Provider, ServerAddress and DatabaseName
        /// match ignoring case, so "MSSQL" and "mssql" count as equal. Credentials and security
        /// settings are not compared.
        /// </summary>
        public bool IsSameConnection(OleDbHelper otherDatabase)
        {
            return string.Compare(this.Provider, otherDatabase.Provider, StringComparison.OrdinalIgnoreCase) == 0 &&
                   string.Compare(this.ServerAddress, otherDatabase.ServerAddress, StringComparison.OrdinalIgnoreCase) ==
                   0 &&
                   string.Compare(this.DatabaseName, otherDatabase.DatabaseName, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Each call creates a new connection from OleDbConnectionString rather than using
        /// PersistentConnection.
        /// </summary>
        public object ExecuteSqlScalar(string sql)
        {
            return ExecuteSqlScalar(CreateConnection(OleDbConnectionString), sql);
        }

        public object ExecuteSqlScalar(string connectionString, string sql, string returnValueDescription = null)
        {
            IDbConnection conn = CreateConnection(connectionString);
            return ExecuteSqlScalar(conn, sql, returnValueDescription);
        }

        /// <summary>
        /// Runs one scalar query inside RetryAction. objReturn and openedConnection are captured by
        /// the lambda and reassigned on each attempt, so the value returned is the one from the
        /// last attempt that ran.
        /// </summary>
        public object ExecuteSqlScalar(IDbConnection conn, string sql, string returnValueDescription = null)
        {
            object objReturn = null;
            bool openedConnection = false;

            RetryAction(() =>
            {
                try
                {
                    using (IDbCommand sqlCommand = CreateCommand(sql, conn))
                    {
                        this.LogInfo(sqlCommand.ToXml());
                        bool relockDatabase = false;

                        // The check is a case-sensitive substring test; a statement written as
                        // "create fulltext index" does not trigger the unlock.
                        if (sql.Contains("CREATE FULLTEXT INDEX"))
                        {
                            relockDatabase = UnlockDatabase();
                        }

                        try
                        {
                            // The open flag is recorded before ExecuteScalar. If the statement
                            // throws, the outer finally still closes a connection that was opened
                            // here, and a connection that the flag marks as not opened here is
                            // left as it was.
                            openedConnection = OpenConnection(conn);
                            objReturn = sqlCommand.ExecuteScalar();
                        }
                        finally
                        {
                            // LockDatabase runs only when UnlockDatabase returned true, and it
                            // runs in a finally, so a successful unlock is paired with a relock
                            // even when the statement fails.
                            if (relockDatabase)
                            {
                                LockDatabase();
                            }
                        }
                    }
                }
                finally
                {
                    if (openedConnection)
                    {
                        CloseConnection(conn);
                    }
                }
            }, NumberOfRetries, WaitRetriesInSeconds,
                "Failed to execute sql statement", string.Format("Failed to execute sql scalar statement: {0}", sql));

            // Logs the result with an optional label. For example, description "Count" and value 5
            // log "Count: 5", and a null result with no description logs "null".
            this.LogInfo(string.Format("{0}{1}",
                returnValueDescription == null ? null : string.Format("{0}: ", returnValueDescription),
                objReturn == null ? "null" : objReturn.ToString()));

            return objReturn;
        }

        public int ExecuteSql(string connectionString, string sql)
        {
            return ExecuteSql(CreateConnection(connectionString), sql);
        }

        /// <summary>
        /// Follows the same open, execute and conditional close pattern as ExecuteSqlScalar, but
        /// returns ExecuteNonQuery's count. By ADO.NET convention that count is -1 for statements
        /// that affect no rows, such as DDL.
        /// </summary>
        public int ExecuteSql(IDbConnection conn, string sql)
        {
            int affectedRows = 0;
            bool openedConnection = false;

            RetryAction(() =>
            {
                try
                {
                    using (IDbCommand sqlCommand = CreateCommand(sql, conn))
                    {
                        this.LogInfo(sqlCommand.ToXml());
                        openedConnection = OpenConnection(conn);

                        affectedRows = sqlCommand.ExecuteNonQuery();
                    }
                }
                finally
                {
                    if (openedConnection)
                    {
                        CloseConnection(conn);
                    }
                }
            }, NumberOfRetries, WaitRetriesInSeconds,
                "Failed to execute sql statement",
                string.Format("Failed to execute sql statement: {0}", sql));
            return affectedRows;
        }

        /// <summary>
        /// Uses a fresh connection from OleDbConnectionString on each call.
        /// </summary>
        public int ExecuteSql(string sql)
        {
            return ExecuteSql(CreateConnection(OleDbConnectionString), sql);
        }

        /// <summary>
        /// Lists the files that make up the current database. MySQL gets an empty list and SQLite
        /// gets one entry for its file. The SQL Server-style providers read sys.database_files,
        /// which yields D, L and S entries.
        /// </summary>
        public List<DatabaseFile> GetDatabaseFiles()
        {
            List<DatabaseFile> databaseFiles = new List<DatabaseFile>();
            switch (this.Provider.ToLower())
            {
                case "mysqlprov":
                    return databaseFiles;
                // For SQLite, ServerAddress holds the database file path, so it becomes
                // PathFileName of the single entry.
                case "sqlite":
                    databaseFiles.Add(new DatabaseFile()
                    {
                        Name = this.DatabaseName,
                        PathFileName = this.ServerAddress,
                    });
                    return databaseFiles;
                case "mssql":
                case "microsoft.data.sqlclient":
                case "sqloledb":
                case "microsoft.jet.oledb.4.0":
                case "sybase.aseoledbprovider":
                    // Each retry attempt opens its own connection and closes it in the finally
                    // only if it opened it.
                    RetryAction(() =>
                    {
                        this.LogInfo("SELECT file_id, name, physical_name, type, max_size, growth, is_percent_growth FROM sys.database_files");
                        IDbConnection conn = CreateConnection(OleDbConnectionString);
                        bool openedConnection = false;
                        try
                        {
                            openedConnection = OpenConnection(conn);
                            using (IDbCommand sqlCommand =
                                CreateCommand("SELECT file_id, name, physical_name, type, max_size, growth, is_percent_growth FROM sys.database_files", conn))
                            using (IDataReader reader = sqlCommand.ExecuteReader())
                            {
                                // The list is recreated at the start of every attempt, so rows
                                // read by a failed earlier attempt are not duplicated when
                                // RetryAction runs the lambda again.
                                databaseFiles = new List<DatabaseFile>();
                                while (reader.Read())
                                {
                                    // The type column is a tinyint, read as byte and then widened.
                                    // In sys.database_files, 0 is rows data, 1 is log and 2 is
                                    // filestream, mapped to D, L and S. Any other value, such as a
                                    // full-text catalog, throws NotSupportedException and aborts
                                    // the listing.
                                    int fileType = (byte)reader["type"];
                                    string type;
                                    switch (fileType)
                                    {
                                        case 0:
                                            type = "D";
                                            break;
                                        case 1:
                                            type = "L";
                                            break;
                                        case 2:
                                            type = "S";
                                            break;
                                        default:
                                            throw new NotSupportedException(string.Format("Database File Type: {0}",
                                            fileType));
                                    }

                                    // Numeric columns are parsed through ToString. max_size is
                                    // kept in 8 KB pages, and growth is a page count or a
                                    // percentage depending on is_percent_growth.
                                    databaseFiles.Add(new DatabaseFile
                                    {
                                        Id = int.Parse(reader["file_id"].ToString()),
                                        Name = reader["name"].ToString().Trim(),
                                        PathFileName = reader["physical_name"].ToString().Trim(),
                                        Type = type,
                                        MaxSizeIn8KbPages = int.Parse(reader["max_size"].ToString()),
                                        IsPercentGrowth = (bool)reader["is_percent_growth"],
                                        Growth = int.Parse(reader["growth"].ToString()),
                                    });
                                }
                            }
                        }
                        finally
                        {
                            if (openedConnection)
                            {
                                CloseConnection(conn);
                            }
                        }

                    }, NumberOfRetries, WaitRetriesInSeconds, "Failed to execute sql statement", string.Format(
                        "Failed to execute sql statement: {0}\r\nPlease close all external connections to the database and then try again.",
                        "SELECT file_id, name, physical_name, type, max_size, growth, is_percent_growth FROM sys.database_files"));

                    if (databaseFiles == null)
                    {
                        throw new OleDbHelperException("Could not get database system file paths.");
                    }

                    // With filestream enabled but no S row reported, a filestream entry for this
                    // database is synthesized under GetDatabasePath. Callers therefore always see
                    // an S file in that case.
                    if (this.EnableFilestream)
                    {
                        if (databaseFiles.All(x => x.Type != "S"))
                        {
                            databaseFiles.Add(CreateDatabaseFilestream(GetDatabasePath(), DatabaseName));
                        }
                    }

                    return databaseFiles;

                default:
                    throw new OleDbHelperException("Unknown provider: " + this.Provider);
            }
        }

        /// <summary>
        /// Moves this database onto the destination's name and location, then removes the source.
        /// MySQL uses a dump and restore through a temp file, SQL Server detaches the files, moves
        /// them and attaches them again, and SQLite copies the file.
        /// </summary>
        public void MoveDatabase(OleDbHelper destinationDatabase)
        {
            // Only the MySQL branch sets tempFile. The finally removes it whether the move
            // succeeded or threw.
            string tempFile = null;
            try
            {
                switch (this.Provider.ToLower())
                {
                    case "mysqlprov":
                        // The comparison ignores case, so "MySQL" is refused as well.
                        if (this.DatabaseName.ToLower() == "mysql")
                            throw new OleDbHelperException("Cannot use mysql database name.");

                        // The destination is dropped first so the restore goes into an empty
                        // target.
                        if (destinationDatabase.DatabaseExists())
                        {
                            destinationDatabase.DeleteDatabase();
                        }

                        tempFile = Path.GetTempFileName();
                        this.MySqlUtilities.BackupDatabase(tempFile);

                        destinationDatabase.MySqlUtilities.RestoreDatabase(tempFile, this.DisplayRetryDialogs);

                        // The source is deleted only after backup and restore have both returned,
                        // so a failure in either leaves the source in place.
                        DeleteDatabase();
                        break;

                    case "mssql":
                    case "microsoft.data.sqlclient":
                    case "sqloledb":
                        // Both file lists are read before anything is dropped or detached. The
                        // destination list supplies the target path for each file type.
                        List<DatabaseFile> sourceDatabaseFiles = this.GetDatabaseFiles();
                        List<DatabaseFile> destinationDatabaseFiles = destinationDatabase.GetDatabaseFiles();

                        // The destination must have as many files as the source.
                        if (sourceDatabaseFiles.Count != destinationDatabaseFiles.Count)
                            throw new Exception("Inconsistent number of database files between source and destination.");

                        // Every source file type must also appear at the destination. For example,
                        // source D,L against destination D,S throws because L is missing.
                        if (sourceDatabaseFiles.Select(x => x.Type).Except(destinationDatabaseFiles.Select(x => x.Type)).Any())
                            throw new Exception("Inconsistent database file types between source and destination.");

                        if (destinationDatabase.DatabaseExists())
                        {
                            destinationDatabase.DeleteDatabase();
                        }

                        if (this.DatabaseExists()) // Could happen that the source database doesn't exists.
                        {
                            this.ClosePersistentConnection(); // must call this before detaching database

                            // Runs through the master connection because this database is about to
                            // be detached.
                            this.ExecuteSql(this.CreateMasterConnection(), $"ALTER DATABASE [{this.DatabaseName}] SET AUTO_CLOSE ON");

                            // Detach database if it's exists
                            this.ExecuteSqlReturn(this.CreateMasterConnection(), $"EXEC sp_detach_db '{this.DatabaseName}'", "@ReturnCode");
                        }

                        if (this.grantPermissionsOnDatabaseFiles)
                        {
                            // The account to grant comes from databaseServiceUsername when it is
                            // set, otherwise from the SQL Server service logon lookup. Each source
                            // file then gets the "F" permission for that account before it is
                            // moved.
                            string logOnUserName = !string.IsNullOrEmpty(this.databaseServiceUsername)
                                ? this.databaseServiceUsername
                                : GetSqlServerServiceLogonUserName();

                            this.LogInfo("LogOnUserName: " + logOnUserName);
                            foreach (var sourceDatabaseFile in sourceDatabaseFiles)
                            {
                                GrantPermissionsOnDatabaseFile(sourceDatabaseFile.PathFileName, logOnUserName, "F",
                                    false);
                            }
                        }

                        // Move the files to the destination server
                        foreach (var sourceDatabaseFile in sourceDatabaseFiles)
                        {
                            string fileType = sourceDatabaseFile.Type;
                            string sourcePathFileName = sourceDatabaseFile.PathFileName;
                            // Single requires exactly one destination file of each type. Two
                            // destination files of the same type, or none, make it throw
                            // InvalidOperationException.
                            string destinationPathFileName =
                                destinationDatabaseFiles.Single(x => x.Type == fileType).PathFileName;
                            this.MoveDatabaseFile(sourcePathFileName, destinationPathFileName);
                        }

                        // Attaches the moved files under this helper's own database name, using
                        // the destination paths. The rename that follows gives it the destination
                        // name.
                        this.CreateDatabase(destinationDatabaseFiles, true);

                        // Rename
                        this.ExecuteSql(this.CreateMasterConnection(), $"ALTER DATABASE [{this.DatabaseName}] MODIFY NAME = [{destinationDatabase.DatabaseName}]");
                        // The destination's AutoClose and AutoShrink settings are applied last.
                        // They replace the AUTO_CLOSE ON set on the source before the detach.
                        this.ExecuteSql(this.CreateMasterConnection(), $"ALTER DATABASE [{destinationDatabase.DatabaseName}] SET AUTO_CLOSE " + (destinationDatabase.AutoClose ? "ON" : "OFF"));

                        this.ExecuteSql(this.CreateMasterConnection(), $"ALTER DATABASE [{destinationDatabase.DatabaseName}] SET AUTO_SHRINK " + (destinationDatabase.AutoShrink ? "ON" : "OFF"));
                        break;

                    case "sqlite":

                        if (destinationDatabase.DatabaseExists())
                        {
                            destinationDatabase.DeleteDatabase();
                        }

                        // SQLite needs no detach. The file is copied over any existing destination
                        // file, then the source is deleted.
                        File.Copy(this.serverAddress, destinationDatabase.ServerAddress, true);

                        this.DeleteDatabase();
                        break;

                    default:
                        throw new OleDbHelperException("Unknown provider: " + this.Provider);
                }
            }
            finally
            {
                if (tempFile != null && File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }

        /// <summary>
        /// Makes a Windows account a db_owner of this database, or for SQLite grants it access to
        /// the database file's directory. Three account types map to well-known service SIDs;
        /// "other" uses the given domain and userName, and any other string throws.
        /// </summary>
        public void GrantPermission(string accountType, string domain, string userName)
        {
            SecurityIdentifier securityIdentifier = null;
            switch (accountType)
            {
                case "networkService":
                    securityIdentifier = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
                    break;
                case "localService":
                    securityIdentifier = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
                    break;
                case "localSystem":
                    securityIdentifier = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                    break;
                case "other":
                    break;
                default:
                    throw new OleDbHelperException("Unknown account type: " + accountType);
            }

            if (securityIdentifier != null)
            {
                // Translating the SID gives "DOMAIN\name", for example "NT AUTHORITY\NETWORK
                // SERVICE". The split parts replace the domain and userName arguments.
                IdentityReference identityReference = securityIdentifier.Translate(typeof(NTAccount));
                string[] parts = identityReference.Value.Split(new[] {'\\'});
                domain = parts[0];
                userName = parts[1];
            }

            bool logonExists = true;
            string loginAccount = null;
            if (!string.IsNullOrEmpty(domain))
            {
                // loginAccount starts as null, and concatenating onto null yields the text alone.
                // Domain "CORP" with user "svc" gives "CORP\svc", and an empty domain gives just
                // "svc".
                loginAccount += $"{domain}\\";
            }

            loginAccount += userName;

            if (this.Provider.ToLower() == "sqlite")
            {
                // The value from GetDatabaseName is used as a file path, and its containing
                // directory receives the "C" permission, with the two trailing flags set to true.
                string databaseFilePath = this.GetDatabaseName();
                string databaseFileDirectory = Path.GetDirectoryName(databaseFilePath);
                this.GrantPermissionsOnDatabaseFile(databaseFileDirectory, loginAccount, "C", true, true);
            }
            else
            {
                // A missing login is created from Windows, with "]" doubled so the name stays
                // inside its brackets. Creating anything clears logonExists, which makes the role
                // check below be skipped.
                if (!LoginExists(loginAccount))
                {
                    logonExists = false;
                    this.ExecuteSql(this.ProviderLessConnectionString, $"CREATE LOGIN [{loginAccount?.Replace("]", "]]")}] FROM WINDOWS");
                }

                // The user is looked up first by its short name and then by the full account name.
                // When only the full name exists, it becomes userName for the role steps.
                if (!UserExists(userName))
                {
                    if (!UserExists(loginAccount))
                    {
                        logonExists = false;
                        this.ExecuteSql(this.ProviderLessConnectionString,
                            $"CREATE USER [{userName?.Replace("]", "]]")}] FOR LOGIN [{loginAccount?.Replace("]", "]]")}]");
                    }
                    else
                    {
                        userName = loginAccount;
                    }
                }

                bool inRole = false;
                // is_rolemember is queried only when no login or user was created in this call; a
                // newly created principal is added to db_owner directly.
                if (logonExists)
                {
                    inRole = this.ExecuteSqlReturnString(this.ProviderLessConnectionString,
                                 $"select is_rolemember('db_owner', '{userName?.Replace("'", "''")}')", 0) == "1";
                }

                if (!inRole)
                {
                    this.ExecuteSql(this.ProviderLessConnectionString,
                        $"sp_addrolemember 'db_owner', '{userName?.Replace("'", "''")}'");
                }
            }
        }

        /// <summary>
        /// Writes a backup and returns the path it used. A caller-supplied path is used as given; a
        /// null path gets a provider-specific default built from the database location or name plus
        /// a timestamp suffix.
        /// </summary>
        public string BackupDatabase(string databaseBackupFilePath = null, bool useCompression = false,
            bool grantPermissionsOnDatabaseFile = false, string userName = null, string permissions = null)
        {
            // The invariant-culture date text contains slashes, colons and a space. Slashes and
            // colons become underscores so the suffix can go into a file name, and the space is
            // kept.
            string fileNameDateTimeSuffix = DateTime.Now.ToString(CultureInfo.InvariantCulture);
            fileNameDateTimeSuffix = fileNameDateTimeSuffix.Replace("/", "_");
            fileNameDateTimeSuffix = fileNameDateTimeSuffix.Replace(":", "_");

            string backupDatabaseSql = null;
            switch (this.Provider.ToLower())
            {
                case "microsoft.jet.oledb.4.0":
                    // For Jet, the default appends the suffix directly to the database file path.
                    // File.Copy without overwrite throws if that file already exists.
                    if (databaseBackupFilePath == null)
                    {
                        databaseBackupFilePath = this.ServerAddress + fileNameDateTimeSuffix;
                    }

                    File.Copy(this.ServerAddress, databaseBackupFilePath);
                    break;
                case "mssql":
                case "microsoft.data.sqlclient":
                case "sqloledb":

                    if (databaseBackupFilePath == null)
                    {
                        string directory = this.GetDatabasePath();
                        // For example, directory "D:\Data" and database "Sales" give
                        // "D:\Data\Sales" followed by the suffix and ".bak".
                        databaseBackupFilePath = directory + "\\" + this.DatabaseName + fileNameDateTimeSuffix + ".bak";
                    }

                    // The database name is bracketed and the path passes through PrepareValue, so
                    // a quote in the path does not end the literal.
                    backupDatabaseSql = "BACKUP DATABASE [" + this.DatabaseName + "] TO DISK = '" +
                                        PrepareValue(databaseBackupFilePath) + "'";

                    if (useCompression)
                    {
                        bool isCompressionEnabled = false;
                        // ISNULL turns a missing configuration row into -1, so only servers that
                        // list the option report a value of 0 or more.
                        object returnValue = this.ExecuteSqlScalar(
                            "SELECT ISNULL((SELECT value FROM sys.configurations WHERE name = 'backup compression default'),-1)");

                        if (returnValue != null)
                        {
                            // A value of 0 or 1 counts as supported and appends WITH COMPRESSION,
                            // even when the server default is off. A value of -1 only logs a
                            // message, and the backup runs uncompressed.
                            int compression = (int) returnValue;
                            if (compression >= 0)
                            {
                                isCompressionEnabled = true;
                            }
                        }

                        if (isCompressionEnabled)
                        {
                            backupDatabaseSql += " WITH COMPRESSION";
                        }
                        else
                        {
                            this.LogInfo("The SQL Server's edition doesn't support compression.");
                        }
                    }

                    break;
                case "sybase.aseoledbprovider":

                    if (databaseBackupFilePath == null)
                    {
                        string directory = this.GetDatabasePath();
                        databaseBackupFilePath = directory + "\\" + this.DatabaseName + fileNameDateTimeSuffix + ".bak";
                    }

                    // Sybase uses DUMP DATABASE with the same default path rule as SQL Server.
                    backupDatabaseSql = "DUMP DATABASE [" + this.DatabaseName + "] TO '" + PrepareValue(databaseBackupFilePath) +
                                        "'";
                    break;
                case "mysqlprov":

                    if (databaseBackupFilePath == null)
                    {

                        string directory = this.GetDatabasePath();
                        // When the database directory does not exist on this machine, the default
                        // MySQL backup goes to the temp folder instead.
                        if (!Directory.Exists(directory))
                        {
                            directory = Path.GetTempPath();
                        }

                        databaseBackupFilePath = Path.Combine(directory,
                            this.DatabaseName + fileNameDateTimeSuffix + ".bak");
                    }

                    this.MySqlUtilities.BackupDatabase(databaseBackupFilePath);
                    break;
                case "sqlite":

                    if (databaseBackupFilePath == null)
                    {
                        // For example, database "app" gives "app.sqlite." followed by the suffix
                        // and ".bak" in the database directory. The copy overwrites any existing
                        // file.
                        databaseBackupFilePath = Path.Combine(this.GetDatabasePath(),
                            this.DatabaseName + ".sqlite." + fileNameDateTimeSuffix + ".bak");
                    }

                    File.Copy(this.ServerAddress, databaseBackupFilePath, true);
                    break;
                default:
                    throw new OleDbHelperException("Unknown provider: " + this.Provider);
            }

            // Only the SQL Server and Sybase branches produce a statement; it is run through the
            // master connection. The file-copy and MySQL branches leave backupDatabaseSql null.
            if (backupDatabaseSql != null)
            {
                this.LogInfo(backupDatabaseSql);
                this.ExecuteSql(this.CreateMasterConnection(), backupDatabaseSql);
            }

            // Optionally applies the caller's userName and permissions to the backup file that was
            // produced.
            if (grantPermissionsOnDatabaseFile)
            {
                this.GrantPermissionsOnDatabaseFile(databaseBackupFilePath, userName, permissions);
            }

            return databaseBackupFilePath;
        }

        public void CloseOpenConnections()
        {
            // Uses the name from GetDatabaseName rather than the DatabaseName property.
            CloseOpenConnections(GetDatabaseName());
        }

        /// <summary>
        /// Does something only for "mssql" and "microsoft.data.sqlclient". The other known
        /// providers return without action, and an unknown provider throws.
        /// </summary>
        public void CloseOpenConnections(string databaseName)
        {
            switch (this.Provider.ToLower())
            {
                case "mssql":
                case "microsoft.data.sqlclient":

                    if (this.DatabaseExists(databaseName))
                    {
                        // Taking the database offline WITH ROLLBACK IMMEDIATE rolls back and
                        // disconnects every other session. Setting it online again leaves it
                        // usable with no open connections.
                        this.ExecuteSql(this.CreateMasterConnection(),
                            $"USE master; ALTER DATABASE [{databaseName}] SET OFFLINE WITH ROLLBACK IMMEDIATE; ALTER DATABASE [{databaseName}] SET ONLINE");
                    }

                    break;
                case "microsoft.jet.oledb.4.0":
                case "sqloledb":
                case "sybase.aseoledbprovider":
                case "mysqlprov":
                case "sqlite":
                    return;
                default:
                    throw new OleDbHelperException("Unknown provider: " + this.Provider);
            }
        }

        /// <summary>
        /// Restores from one or more backup files. For SQL Server, every logical file is relocated
        /// into this server's database directory. MySQL accepts exactly one file, and the other
        /// providers throw.
        /// </summary>
        public void RestoreDatabase(string[] databaseBackupFilePaths, bool runLocal = true,
            // run here since we maybe need security permissions of current session
            bool grantPermissionsOnDatabaseFile = true)
        {
            string getBackupFileListSql = null;
            switch (this.Provider.ToLower())
            {
                case "mssql":
                case "microsoft.data.sqlclient":
                case "sqloledb":

                    // Other sessions are cleared first so the REPLACE restore is not blocked by
                    // open connections.
                    this.CloseOpenConnections(this.DatabaseName);

                    // The files are listed as one striped set. For example, paths a and b give
                    // "RESTORE filelistonly FROM DISK='a',DISK='b'".
                    getBackupFileListSql = "RESTORE filelistonly FROM ";
                    for (int i = 0; i < databaseBackupFilePaths.Length; i++)
                    {
                        string databaseBackupFilePath = databaseBackupFilePaths[i];

                        if (i > 0)
                        {
                            getBackupFileListSql += ",";
                        }

                        getBackupFileListSql += "DISK='" + databaseBackupFilePath?.Replace("'", "''") + "'";

                        // There are no apparent issues with granting permissions on a database backup file
                        // even if the service that is running on is running under an account that is different
                        // than the database service account.
                        if (grantPermissionsOnDatabaseFile)
                        {
                            // Each backup file gets the "R" permission for the SQL Server service
                            // logon account. runLocal is passed through to the grant.
                            string logOnUserName = GetSqlServerServiceLogonUserName();
                            this.GrantPermissionsOnDatabaseFile(databaseBackupFilePath, logOnUserName, "R", runLocal);
                        }
                    }


                    // This may appear redundant and unnecessary, but in the case that
                    // we want to restore to a different location, we need to know the logical file names
                    // within the backup file in order to proper form the SQL MOVE statements (next step).

                    IDbConnection conn = CreateMasterConnection();
                    bool openedConnection = false;
                    List<DatabaseFile> backupFileDatabaseFiles = new List<DatabaseFile>();
                    try
                    {
                        // The file list is read once, outside RetryAction. A failure is logged and
                        // rethrown, and the connection is closed only if it was opened here.
                        openedConnection = OpenConnection(conn);
                        using (IDbCommand sqlCommand = CreateCommand(getBackupFileListSql, conn))
                        {
                            this.LogInfo(sqlCommand.ToXml());
                            using (IDataReader reader = sqlCommand.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    backupFileDatabaseFiles.Add(new DatabaseFile()
                                    {
                                        Type = reader["Type"].ToString(),
                                        Name = reader["LogicalName"].ToString(),
                                        PathFileName = reader["PhysicalName"].ToString()
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        this.LogError(exception.ToString());
                        throw;
                    }
                    finally
                    {
                        if (openedConnection)
                        {
                            CloseConnection(conn);
                        }
                    }

                    // The same variable is reused to build the RESTORE DATABASE statement over the
                    // same striped set of files.
                    getBackupFileListSql = "RESTORE DATABASE [" + this.DatabaseName + "] FROM ";
                    for (int i = 0; i < databaseBackupFilePaths.Length; i++)
                    {
                        string databaseBackupFilePath = databaseBackupFilePaths[i];
                        if (i > 0)
                        {
                            getBackupFileListSql += ",";
                        }

                        getBackupFileListSql += "DISK='" + databaseBackupFilePath?.Replace("'", "''") + "'";
                    }

                    // WITH REPLACE overwrites an existing database of this name.
                    getBackupFileListSql += " WITH REPLACE";
                    string databasePath = GetDatabasePath();
                    foreach (var backupFileDatabaseFile in backupFileDatabaseFiles)
                    {
                        string extension;
                        switch (backupFileDatabaseFile.Type)
                        {
                            case "D":
                                extension = ".mdf";
                                break;
                            case "L":
                                extension = ".ldf";
                                break;
                            case "S":
                                // Filestream entries are containers rather than single files, so
                                // they get no extension.
                                extension = string.Empty;
                                break;
                            default:
                                throw new NotSupportedException(string.Format("Database file type: {0}",
                                backupFileDatabaseFile.Type));
                        }

                        // the second and later files of a type get a number, so that no two files are moved to one path
                        int fileNumber = backupFileDatabaseFiles.FindAll(x => x.Type == backupFileDatabaseFile.Type).IndexOf(backupFileDatabaseFile);
                        // For example, a backup with two D files and one L file gives "Sales.mdf",
                        // "Sales_1.mdf" and "Sales.ldf" under the database path.
                        string fileName = this.DatabaseName + (fileNumber > 0 ? "_" + fileNumber : string.Empty) + extension;
                        getBackupFileListSql +=
                            $", MOVE '{backupFileDatabaseFile.Name}' to '{Path.Combine(databasePath, fileName)}'";
                    }

                    break;
                case "mysqlprov":
                    if (databaseBackupFilePaths.Length != 1)
                    {
                        throw new NotImplementedException("Restoring a MySQL database with multiple backup files is not implemented.");
                    }

                    // The single file is handed to MySqlUtilities together with
                    // DisplayRetryDialogs.
                    this.MySqlUtilities.RestoreDatabase(databaseBackupFilePaths[0], this.DisplayRetryDialogs);
                    break;

                default:
                    throw new OleDbHelperException("Unknown provider: " + this.Provider);
            }

            // Only the SQL Server branch leaves a statement to run; it runs on the master
            // connection.
            if (getBackupFileListSql != null)
            {
                this.LogInfo(getBackupFileListSql);
                this.ExecuteSql(this.CreateMasterConnection(), getBackupFileListSql);
            }
        }

        /// <summary>
        /// Reports whether GetVersion returns a non-null value. Any exception is swallowed and
        /// counts as false, and a successful version string is logged.
        /// </summary>
        public bool CanConnect()
        {
            try
            {
                string serverVersion = this.GetVersion();
                if (serverVersion == null)
                {
                    return false;
                }

                this.LogInfo(serverVersion);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates this database. For SQL Server, an explicit file list is turned into ON clauses,
        /// and forAttach adds FOR ATTACH, which MoveDatabase uses to reattach moved files.
        /// </summary>
        public void CreateDatabase(List<DatabaseFile> databaseFiles = null,
            bool forAttach = false)
        {
            string createDatabaseSql = null;
            switch (this.Provider.ToLower())
            {
                case "mssql":
                case "microsoft.data.sqlclient":
                case "sqloledb":

                    // With no list given, an existing database reuses its current files; otherwise
                    // GetUniqueDatabaseFiles supplies new ones.
                    if (databaseFiles == null)
                    {
                        if (this.DatabaseExists())
                        {
                            databaseFiles = this.GetDatabaseFiles();
                        }
                        else
                        {
                            databaseFiles = this.GetUniqueDatabaseFiles();
                        }
                    }

                    // At least one data file and one log file are required; a missing one throws
                    // before any SQL runs.
                    DatabaseFile dataFile = databaseFiles.FirstOrDefault(x => x.Type == "D");
                    if (dataFile == null)
                    {
                        throw new Exception("The database must contain at least one data file.");
                    }

                    DatabaseFile logFile = databaseFiles.FirstOrDefault(x => x.Type == "L");
                    if (logFile == null)
                    {
                        throw new Exception("The database must contain at least one log file.");
                    }

                    createDatabaseSql = $"CREATE DATABASE [{this.DatabaseName}] ON";

                    // Sorting on false before true puts D files first, then S files, then L files.
                    var orderedDatabaseFiles = databaseFiles
                        .OrderBy(x => x.Type == "L")
                        .ThenBy(x => x.Type == "S")
                        .ThenBy(x => x.Type == "D");

                    for (int i = 0; i < orderedDatabaseFiles.Count(); i++)
                    {

                        var databaseFile = orderedDatabaseFiles.ElementAt(i);

                        createDatabaseSql += $" {databaseFile.GetSqlCreate()}";
                        // Commas separate the entries, except between a D or S entry and a
                        // following L entry. For D, S, L the text is "<D>, <S> <L>".
                        if (i < (orderedDatabaseFiles.Count() - 1))
                        {
                            if ((databaseFile.Type == "D" || databaseFile.Type == "S") &&
                                orderedDatabaseFiles.ElementAt(i + 1).Type == "L")
                            {
                                // Don't need comma if it's a data file followed by a log file
                            }
                            else
                            {
                                createDatabaseSql += ",";
                            }
                        }
                    }

                    if (forAttach)
                    {
                        // The collation is applied only to a new database, never to one being
                        // attached.
                        createDatabaseSql += " FOR ATTACH";
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(this.Collation))
                        {
                            createDatabaseSql += " COLLATE " + Collation;
                        }
                    }

                    break;
                case "sybase.aseoledbprovider":
                    // Sybase creates the database on the master device with size 2.
                    createDatabaseSql = $"CREATE DATABASE [{this.DatabaseName}] ON master = 2";
                    break;
                case "mysqlprov":
                    // MySQL quotes the name with backticks and appends the collation when one is
                    // set.
                    createDatabaseSql = $"CREATE DATABASE `{this.DatabaseName}`";
                    if (!string.IsNullOrEmpty(this.Collation))
                    {
                        createDatabaseSql += " COLLATE " + this.Collation;
                    }

                    break;
                case "sqlite":
                    this.LogInfo($"Creating file: {this.ServerAddress}");
                    SQLiteConnection.CreateFile(this.ServerAddress);
                    createDatabaseSql = "PRAGMA auto_vacuum=1;";
                    createDatabaseSql += "PRAGMA FOREIGN_KEYS=1";
                    break;
                case "microsoft.jet.oledb.4.0":
                    break;
                default:
                    throw new OleDbHelperException("Unknown provider: " + this.Provider);
            }

            if (createDatabaseSql != null)
            {
                // The CREATE statement runs on the master connection; the provider-specific
                // settings follow.
                this.ExecuteSql(CreateMasterConnection(), createDatabaseSql);
                switch (this.Provider.ToLower())
                {
                    case "mysqlprov":
                        break;
                    case "microsoft.jet.oledb.4.0":
                    case "mssql":
                    case "microsoft.data.sqlclient":
                    case "sqloledb":
                    case "sybase.aseoledbprovider":
                        // AUTO_SHRINK and then AUTO_CLOSE are set from this helper's properties,
                        // each as a separate statement on a fresh master connection.
                        createDatabaseSql = $"ALTER DATABASE [{this.DatabaseName}] SET AUTO_SHRINK " + (this.AutoShrink ? "ON" : "OFF");
                        this.ExecuteSql(this.CreateMasterConnection(), createDatabaseSql);
                        createDatabaseSql = $"ALTER DATABASE [{this.DatabaseName}] SET AUTO_CLOSE " + (this.AutoClose ? "ON" : "OFF");
                        this.ExecuteSql(this.CreateMasterConnection(), createDatabaseSql);
                        break;

                    case "sqlite":
                        this.ExecuteSql(this.CreateMasterConnection(), createDatabaseSql);
                        break;

                    default:
                        throw new OleDbHelperException("Unknown provider: " + this.Provider);
                }
            }
        }

        /// <summary>
        /// Requires an established persistent connection. The check runs inside the retried action,
        /// so a missing connection goes through RetryAction like any other failure.
        /// </summary>
        public IDataReader ExecuteReader(string sql)
        {
            IDataReader reader = null;

            RetryAction(() =>
            {
                if (!this.HasPersistentConnection)
                {
                    throw new InvalidOperationException("A persistent connection must exist.");
                }

                using (IDbCommand command = this.CreateCommand(sql, this.PersistentConnection))
                {
                    this.LogInfo(command.ToXml());
                    // The connection is closed afterwards only if this call opened it.
                    bool openedConnection = this.OpenConnection(command.Connection);
                    try
                    {
                        reader = command.ExecuteReader();
                    }
                    finally
                    {
                        if (openedConnection)
                        {
                            this.CloseConnection(command.Connection);
                        }
                    }
                }
            }, NumberOfRetries, WaitRetriesInSeconds, "Failed to execute sql statement",
                string.Format("Failed to execute sql statement: {0}", sql));

            return reader;
        }
    }
}
