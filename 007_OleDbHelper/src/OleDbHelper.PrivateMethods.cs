/*
 * Private helpers of the OleDbHelper partial class that choose behaviour per database backend by
 * matching the lower-cased Provider string: Jet, SQLite, SQL Server through OLE DB or SqlClient,
 * Sybase ASE and MySQL. Query helpers take a flag back from OpenConnection and call
 * CloseConnection in a finally block only when that flag is true, so the connection is left as it
 * was found. Locking and the SQL Server bulk commit close the persistent connection first and
 * re-establish it afterwards. DataSet commits go through SqlBulkCopy for SQL Server, and through
 * DataAdapter updates for MySQL and SQLite, where every row is inserted. Other helpers run script
 * files batch by batch, drop stored procedures with retries, build CREATE TABLE text and derive
 * unique database names and file lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using CustomXmlSerializer;
using Microsoft.Experimental.IO;
using MySql.Data.MySqlClient;
using OleDbHelper;

namespace OleDbHelper
{
    public partial class OleDbHelper : MarshalByRefObject
    {
        #region Private Methods

        /// <summary>
        /// For Jet and SQLite the database is the file at ServerAddress, which the SQLite branches
        /// of GetDatabasePath and GetUniqueDatabaseFiles also use. The server providers return
        /// DatabaseName instead. Any other Provider value throws.
        /// </summary>
        string GetDatabaseName()
        {
            string databaseName;

            switch (Provider.ToLower())
            {
                case "microsoft.jet.oledb.4.0":
                case "sqlite":
                    databaseName = ServerAddress;
                    break;
                case "sqloledb":
                case "sybase.aseoledbprovider":
                case "mysqlprov":
                case "mssql":
                case "microsoft.data.sqlclient":
                    databaseName = DatabaseName;
                    break;
                default:
                    throw new OleDbHelperException("Unknown provider: " + Provider);
            }

            return databaseName;
        }

        #region CreateParameter

        /// <summary>
        /// Creates an integer parameter using the type enum that each provider's CreateParameter
        /// overload expects: OleDbType.Integer for the OLE DB providers, MySqlDbType.Int32,
        /// DbType.Int32 for SQLite and SqlDbType.Int for SqlClient. ExecuteSqlReturn uses it to
        /// hold a return value.
        /// </summary>
        IDataParameter CreateInt32Parameter(string returnParameterName)
        {
            IDataParameter parameter;

            switch (Provider.ToLower())
            {
                case "microsoft.jet.oledb.4.0":
                case "sybase.aseoledbprovider":
                case "sqloledb":
                    parameter = CreateParameter(returnParameterName, OleDbType.Integer);
                    break;
                case "mysqlprov":
                    parameter = CreateParameter(returnParameterName, MySqlDbType.Int32);
                    break;
                case "sqlite":
                    parameter = CreateParameter(returnParameterName, DbType.Int32);
                    break;
                case "mssql":
                case "microsoft.data.sqlclient":
                    parameter = CreateParameter(returnParameterName, SqlDbType.Int);
                    break;
                default:
                    throw new OleDbHelperException("Unknown provider: " + Provider);
            }

            return parameter;
        }

        #endregion

        #region ...SqlReturn

        /// <summary>
        /// Runs the statement through RetryAction with NumberOfRetries and WaitRetriesInSeconds and
        /// treats the return value as a status code. Zero is success and anything else throws. Each
        /// attempt opens its own command and closes the connection only if it opened it.
        /// </summary>
        void ExecuteSqlReturn(IDbConnection connection, string sql, string returnParameterName)
        {
            RetryAction(() =>
                {
                    bool shouldCloseConnection = false;

                    try
                    {
                        // The returned flag decides whether the finally block closes the
                        // connection, so a connection that was already open stays open.
                        shouldCloseConnection = OpenConnection(connection);

                        int returnValue;
                        using (IDbCommand command = CreateCommand(sql, connection))
                        {
                            LogInfo(CustomXmlSerializer.CustomXmlSerializer.ToXml(command));

                            IDataParameter returnParm = CreateInt32Parameter(returnParameterName);

                            command.Parameters.Add(returnParm);
                            ((IDataParameter) command.Parameters[returnParameterName]).Direction = ParameterDirection.ReturnValue;

                            command.ExecuteNonQuery();

                            // The value is converted through its string form, so any integer-typed
                            // value the provider returns can be parsed.
                            returnValue = int.Parse(((IDataParameter) command.Parameters[returnParameterName]).Value.ToString());
                        }

                        // Any non-zero status fails the attempt. For example, a return of 1 throws
                        // with the message "<sql> returned 1", formatted with the invariant
                        // culture.
                        if (returnValue != 0)
                        {
                            throw new OleDbHelperException(sql + " returned " + returnValue.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    finally
                    {
                        if (shouldCloseConnection)
                        {
                            CloseConnection(connection);
                        }
                    }
                },
                NumberOfRetries,
                WaitRetriesInSeconds,
                "Failed to execute sql statement",
                $"Failed to execute sql statement with return parameter name {returnParameterName}: {sql}");
        }

        #endregion

        string GetVersion()
        {
            IDbConnection conn = null;
            object result = null;
            string resultString = null;
            bool shouldCloseConnection = false;

            try
            {
                LogInfo("SELECT @@VERSION");

                conn = CreateMasterConnection();
                using (IDbCommand cmd = CreateCommand("SELECT @@VERSION", conn))
                {
                    // The connection is opened after the command is created, and the flag controls
                    // the close in the finally block.
                    shouldCloseConnection = OpenConnection(conn);

                    result = cmd.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
            finally
            {
                if (shouldCloseConnection)
                {
                    CloseConnection(conn);
                }
            }

            if (result != null)
            {
                resultString = result.ToString();
            }

            return resultString;
        }

        #region ...SqlReturnString

        /// <summary>
        /// Builds a fresh connection from the connection string and delegates to the
        /// connection-based overload.
        /// </summary>
        string ExecuteSqlReturnString(string connectionString, string sql, int fieldIndex)
        {
            IDbConnection conn = CreateConnection(connectionString);

            return ExecuteSqlReturnString(conn, sql, fieldIndex);
        }

        /// <summary>
        /// Reads the first column (index 0).
        /// </summary>
        string ExecuteSqlReturnString(IDbConnection conn, string sql)
        {
            return ExecuteSqlReturnString(conn, sql, 0);
        }

        /// <summary>
        /// Returns the value at fieldIndex from the last row the reader produces. For rows a, b and
        /// c it returns "c". With no rows, or after a logged exception, it returns null. Errors are
        /// never rethrown, so callers must check for null.
        /// </summary>
        string ExecuteSqlReturnString(IDbConnection conn, string sql, int fieldIndex)
        {
            string result = null;
            bool shouldCloseConnection = false;

            try
            {
                shouldCloseConnection = OpenConnection(conn);

                using (IDbCommand cmd = CreateCommand(sql, conn))
                {
                    LogInfo(CustomXmlSerializer.CustomXmlSerializer.ToXml(cmd));

                    using (IDataReader dataReader = cmd.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            // Overwritten on each row, so only the final row's value survives the
                            // loop.
                            result = dataReader[fieldIndex].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
            finally
            {
                if (shouldCloseConnection)
                {
                    CloseConnection(conn);
                }
            }

            // Logs the literal text "null" when nothing was read.
            LogInfo(result ?? "null");

            return result;
        }

        #endregion

        /// <summary>
        /// Finds the directory holding database files. SQL Server-style providers ask for the
        /// folder of the master data file, MySQL asks for datadir, and SQLite uses the folder of
        /// ServerAddress without running a query.
        /// </summary>
        string GetDatabasePath()
        {
            string sql;
            int fieldIndex = 0;

            switch (Provider.ToLower())
            {
                case "microsoft.jet.oledb.4.0":
                case "sybase.aseoledbprovider":
                case "sqloledb":
                case "mssql":
                case "microsoft.data.sqlclient":
                    // Strips the file name after the last backslash by finding the first backslash
                    // in the reversed path. For 'C:\Data\master.mdf' (18 characters), the reversed
                    // string has its backslash at position 11, so LEFT(..., 7) gives 'C:\Data'
                    // with no trailing backslash.
                    sql = "SELECT LEFT(physical_name,LEN(physical_name) - CHARINDEX('\\',REVERSE(physical_name))) FROM sys.database_files WHERE name = 'master'";
                    break;
                case "mysqlprov":
                    // SHOW VARIABLES returns a name column and a value column, so fieldIndex 1
                    // selects the value.
                    sql = "show variables WHERE Variable_name='datadir'";
                    fieldIndex = 1;
                    break;
                case "sqlite":
                    return Path.GetDirectoryName(ServerAddress);
                default:
                    throw new OleDbHelperException("Unknown provider: " + Provider);
            }

            string databasePath = ExecuteSqlReturnString(CreateMasterConnection(), sql, fieldIndex);

            // ExecuteSqlReturnString swallows query errors and returns null, so both a failed
            // query and an empty result surface here as this exception.
            if (databasePath == null)
            {
                throw new OleDbHelperException("Could not get database path.");
            }

            return databasePath;
        }

        /// <summary>
        /// Returns false and logs a warning when DatabaseName is null or the database is already in
        /// the requested state. It returns true otherwise, including for Jet, SQLite and MySQL,
        /// which run no SQL. Because IsDatabaseInSingleUserMode is false for those three, an unlock
        /// request on them returns false and a lock request returns true.
        /// </summary>
        bool InternalLockDatabase(bool lockDatabase)
        {
            LogInfo($"{(lockDatabase ? "Locking" : "Unlocking")} Database...");

            if (DatabaseName == null)
            {
                LogInfo("Warning: No database name to lock/unlock.");
                return false;
            }

            bool isDatabaseInSingleUserMode = IsDatabaseInSingleUserMode();
            // Compares the requested state with the current one: locking a single-user database,
            // or unlocking one that is not single-user, is a no-op.
            if (isDatabaseInSingleUserMode && lockDatabase
                || !isDatabaseInSingleUserMode && !lockDatabase)
            {
                LogInfo("Warning: Database is already locked/unlocked.");
                return false;
            }

            string sql = null;

            switch (Provider.ToLower())
            {
                case "sqloledb":
                case "mssql":
                case "microsoft.data.sqlclient":
                case "sybase.aseoledbprovider":
                    // Doubles any "]" so the name stays inside the bracketed identifier. Locking
                    // uses SINGLE_USER WITH ROLLBACK IMMEDIATE, which rolls back other sessions'
                    // open transactions instead of waiting for them.
                    sql = $"ALTER DATABASE [{DatabaseName.Replace("]", "]]")}] SET {(lockDatabase ? "SINGLE_USER WITH ROLLBACK IMMEDIATE" : "MULTI_USER")}";
                    break;
                case "microsoft.jet.oledb.4.0":
                case "sqlite":
                case "mysqlprov":
                    break;
                default:
                    throw new OleDbHelperException("Unknown provider: " + Provider);
            }

            if (sql != null)
            {
                bool closedPersistentConnection = ClosePersistentConnection();

                // IMPORTANT: must do after ClosePersistentConnection since that's the connection we're using
                CloseOpenConnections();

                // Runs against the master connection because the target database is the one being
                // switched.
                ExecuteSql(CreateMasterConnection(), sql);

                // Restores the persistent connection only if this call closed one.
                if (closedPersistentConnection)
                {
                    EstablishPersistentConnection();
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false for every provider outside the SQL Server and Sybase group without
        /// querying anything. For that group it reads user_access_desc from sys.databases.
        /// </summary>
        bool IsDatabaseInSingleUserMode()
        {
            if (Provider.ToLower() != "mssql" && Provider.ToLower() != "microsoft.data.sqlclient"
                && Provider.ToLower() != "sqloledb" && Provider.ToLower() != "sybase.aseoledbprovider")
            {
                return false;
            }

            // Doubles single quotes so the name stays a valid string literal. A null DatabaseName
            // becomes an empty literal.
            string sql = $"SELECT user_access_desc FROM sys.databases WHERE name = '{DatabaseName?.Replace("'", "''")}'";
            object executeSqlReturnObject = ExecuteSqlScalar(CreateMasterConnection(), sql);
            // A null scalar, for example when no database row matches, throws a plain Exception
            // rather than returning false.
            if (executeSqlReturnObject == null)
            {
                throw new Exception($"Failed to execute SQL: {sql}");
            }
            // Only the exact text SINGLE_USER counts as locked, so MULTI_USER or any other access
            // mode gives false.
            return executeSqlReturnObject.ToString() == "SINGLE_USER";
        }

        /// <summary>
        /// Runs a SQL script found by FileHelper.FindFile. With parseFile false the whole file goes
        /// to ExecuteSql in one call and the result text is "&lt;n&gt; affected rows.". With
        /// parseFile true the file is split into batches, each batch runs through ExecuteSqlScalar,
        /// and non-null scalars are concatenated into the results. The results go to outputFile
        /// when one is given.
        /// </summary>
        void InternalRunSqlFile(string sqlFileName, string outputFile, bool parseFile = true)
        {
            string fullPathFileName = FileHelper.FindFile(sqlFileName);

            LogInfo(fullPathFileName);

            StringBuilder results;
            using (FileStream fs = LongPathFile.Open(fullPathFileName, FileMode.Open, FileAccess.Read))
            using (StreamReader sr = new StreamReader(fs))
            {
                results = new StringBuilder();

                StringBuilder sb = new StringBuilder();
                string delimiter = null;

                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Unparsed mode keeps every line verbatim, including GO, USE and DELIMITER
                    // lines.
                    if (parseFile == false)
                    {
                        sb.AppendLine(line);
                        continue;
                    }

                    // A batch ends on a line that is exactly "GO" (case-sensitive, no surrounding
                    // spaces), on a line starting with "END" followed by the current delimiter, or
                    // on the last line (Peek returns -1). The last line therefore flushes whatever
                    // is buffered even without a GO. Because this branch is tested first, a USE or
                    // DELIMITER on the last line is sent as plain SQL.
                    if (line == "GO" || (delimiter != null && line.IndexOf("END" + delimiter, StringComparison.Ordinal) == 0) || sr.Peek() == -1)
                    {
                        if (line.Length > 0 || sr.Peek() == -1)
                        {
                            // A custom terminator is reduced to plain END. With delimiter "$$",
                            // the line "END$$" contributes only "END" to the batch.
                            if (delimiter != null && line.IndexOf("END" + delimiter, StringComparison.Ordinal) == 0)
                            {
                                sb.Append("END");
                                sb.Append(Environment.NewLine);
                            }
                            else if (line != "GO")
                            {
                                sb.Append(line);
                                sb.Append(Environment.NewLine);
                            }

                            LogInfo(sb.ToString());

                            object result = ExecuteSqlScalar(sb.ToString());
                            if (result != null)
                            {
                                results.Append(result);
                            }

                            // Starts an empty buffer for the next batch after each execution.
                            sb = new StringBuilder();
                        }
                    }
                    else if (line.ToLower().IndexOf("use ", StringComparison.Ordinal) == 0)
                    {
                        string databaseName = line.Substring(4, line.Length - 4);

                        LogInfo(databaseName);

                        // Removes brackets and semicolons from the name: "USE [Sales];" sets
                        // DatabaseName to "Sales".
                        databaseName = databaseName.Replace("[", string.Empty);
                        databaseName = databaseName.Replace("]", string.Empty);
                        databaseName = databaseName.Replace(";", string.Empty);

                        DatabaseName = databaseName;

                        sb.Append(line);
                        sb.Append(Environment.NewLine);
                    }
                    else if (line.ToLower().IndexOf("delimiter ", StringComparison.Ordinal) == 0)
                    {
                        delimiter = line.Substring(10, line.Length - 10);
                    }
                    else
                    {
                        sb.Append(line);
                        sb.Append(Environment.NewLine);
                    }
                }

                if (parseFile == false)
                {
                    LogInfo(sb.ToString());

                    int rowsAffected = ExecuteSql(sb.ToString());

                    results.Append($"{rowsAffected} affected rows.");
                }
            }

            LogInfo(results.ToString());

            // An existing output file is deleted and rewritten. Results are written back to back
            // without separators.
            if (!string.IsNullOrEmpty(outputFile))
            {
                if (File.Exists(outputFile))
                {
                    File.Delete(outputFile);
                }

                using (StreamWriter sw = new StreamWriter(outputFile))
                {
                    sw.Write(results.ToString());
                    sw.Flush();
                }
            }
        }

        /// <summary>
        /// Bulk-inserts every table of the DataSet with SqlBulkCopy through RetryAction, given 0
        /// retries and 0 wait. Only the two SqlClient providers and sqloledb are accepted. sqloledb
        /// closes the persistent connection first and builds a SqlConnection from
        /// SqlBulkCopyConnectionString with the "mssql" provider, because SqlBulkCopy needs a
        /// SqlConnection rather than an OLE DB one.
        /// </summary>
        void SqlCommitData(DataSet ds)
        {
            RetryAction(() =>
                {
                    SqlConnection connection = null;
                    bool closedPersistentConnection = false;
                    bool wasOpened = false;

                    LogNumberOfOpenConnections(this, "before before SqlBulkCopy");

                    try
                    {
                        switch (Provider.ToLower())
                        {
                            case "mssql":
                            case "microsoft.data.sqlclient":
                                connection = (SqlConnection) CreateConnection(ProviderLessConnectionString);
                                break;
                            case "sqloledb":
                                closedPersistentConnection = ClosePersistentConnection();
                                connection = (SqlConnection) CreateConnection(SqlBulkCopyConnectionString, "mssql");
                                break;
                            default:
                                throw new OleDbHelperException("Unknown provider: " + Provider);
                        }

                        LogNumberOfOpenConnections(this, "before SqlBulkCopy");

                        wasOpened = OpenConnection(connection);

                        // KeepIdentity writes the DataSet's identity values instead of
                        // server-generated ones. KeepNulls keeps nulls instead of applying column
                        // defaults. UseInternalTransaction runs each batch in its own transaction.
                        using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.KeepNulls | SqlBulkCopyOptions.UseInternalTransaction, null))
                        {
                            // A timeout of 0 means the copy never times out.
                            sqlBulkCopy.BulkCopyTimeout = 0;

                            foreach (DataTable dataTable in ds.Tables)
                            {
                                LogInfo("SqlBulkCopy " + dataTable.TableName);

                                // Mappings are cleared for each table so the previous table's
                                // columns don't carry over. Each column maps to a destination
                                // column with the same name.
                                sqlBulkCopy.ColumnMappings.Clear();

                                foreach (DataColumn column in dataTable.Columns)
                                {
                                    LogInfo("ColumnMapping: " + column.ColumnName);

                                    sqlBulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                                }

                                sqlBulkCopy.DestinationTableName = dataTable.TableName;

                                // Writes Added, Modified and Unchanged rows in three passes, so
                                // every row except Deleted ones is sent. SqlBulkCopy only inserts,
                                // so all of them become new rows.
                                sqlBulkCopy.WriteToServer(dataTable, DataRowState.Added);
                                sqlBulkCopy.WriteToServer(dataTable, DataRowState.Modified);
                                sqlBulkCopy.WriteToServer(dataTable, DataRowState.Unchanged);
                            }
                        }

                        LogNumberOfOpenConnections(this, "after SqlBulkCopy");
                    }
                    finally
                    {
                        // Closes only a connection this attempt opened, then restores the
                        // persistent connection if the sqloledb branch closed it.
                        if (wasOpened)
                        {
                            CloseConnection(connection);
                        }

                        if (closedPersistentConnection)
                        {
                            EstablishPersistentConnection();
                        }
                    }
                },
                0,
                0,
                "Failed to write data to the database",
                "Failed to write data to the database.  Please close all external connections to the database and then try again.");
        }

        MySqlCommand GetInsertCommandWithIdentity(DataTable dt, MySqlCommandBuilder cb)
        {
            MySqlCommand cmd = cb.GetInsertCommand();

            DataColumn col = dt.Columns[0];
            if (col.AutoIncrement == false)
            {
                return cmd;
            }

            MySqlCommand insertCmd = new MySqlCommand();
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("INSERT INTO `");
                sb.Append(dt.TableName);
                sb.Append("` (`");
                sb.Append(col.ColumnName);
                sb.Append('`');
                // Column names come from each builder parameter's SourceColumn, in the same order
                // as the VALUES list built below.
                foreach (MySqlParameter param in cmd.Parameters)
                {
                    sb.Append(", `");
                    sb.Append(param.SourceColumn);
                    sb.Append('`');
                }
                sb.Append(") VALUES (@id");

                insertCmd.Parameters.Add("@id", MySqlDbType.Int64, 0, col.ColumnName);

                foreach (MySqlParameter param in cmd.Parameters)
                {
                    sb.Append(", ");
                    sb.Append(param.ParameterName);
                    insertCmd.Parameters.Add(param);
                }
                sb.Append(')');

                insertCmd.CommandText = sb.ToString();
                // Copies UpdatedRowSource, CommandType and Connection from the builder's command
                // so the adapter runs the hand-built command the same way.
                insertCmd.UpdatedRowSource = cmd.UpdatedRowSource;
                insertCmd.CommandType = cmd.CommandType;
                insertCmd.Connection = cmd.Connection;
            }
            catch
            {
                insertCmd.Dispose();
                throw;
            }

            return insertCmd;
        }

        /// <summary>
        /// Inserts every row of each non-empty table into the same-named MySQL table through a
        /// MySqlDataAdapter. AcceptChanges runs first, which turns all remaining rows Unchanged and
        /// drops Deleted ones. The loop below then marks each row Added, so the adapter's Update
        /// issues inserts for them. Empty tables are skipped.
        /// </summary>
        void MySqlCommitData(DataSet ds)
        {
            MySqlConnection conn = (MySqlConnection) CreateConnection(ProviderLessConnectionString);
            bool isOpen = false;

            try
            {
                ds.AcceptChanges();

                isOpen = OpenConnection(conn);

                for (int nextTable = 0; nextTable < ds.Tables.Count; nextTable++)
                {
                    DataTable dt = ds.Tables[nextTable];
                    if (dt.Rows.Count > 0)
                    {
                        LogInfo(dt.Rows.Count + " row(s) in " + dt.TableName);

                        // The table name is wrapped in backquotes without escaping, and the SELECT
                        // is used only so FillSchema and the command builder can learn the table's
                        // columns.
                        using (MySqlDataAdapter adapter = new MySqlDataAdapter("SELECT * FROM `" + dt.TableName + "`", conn))
                        {
                            adapter.SelectCommand.CommandTimeout = 0;

                            using (DataSet ds2 = new DataSet())
                            {
                                // FillSchema loads the server's schema, including AutoIncrement
                                // flags, into a scratch table. GetInsertCommandWithIdentity reads
                                // those flags from it.
                                DataTable dt2 = adapter.FillSchema(ds2, SchemaType.Source, dt.TableName)[0];

                                using (MySqlCommandBuilder cb = new MySqlCommandBuilder(adapter))
                                {
                                    adapter.UpdateCommand = cb.GetUpdateCommand();
                                    adapter.DeleteCommand = cb.GetDeleteCommand();
                                    adapter.InsertCommand = GetInsertCommandWithIdentity(dt2, cb);

                                    LogInfo("InsertCommand: " + adapter.InsertCommand.CommandText);
                                    LogInfo("UpdateCommand: " + adapter.UpdateCommand.CommandText);
                                    LogInfo("DeleteCommand: " + adapter.DeleteCommand.CommandText);

                                    // Turns every Unchanged row into Added so GetChanges(Added)
                                    // returns the whole table for insertion.
                                    foreach (DataRow row in dt.Rows)
                                    {
                                        if (row.RowState == DataRowState.Unchanged)
                                        {
                                            row.SetAdded();
                                        }
                                    }

                                    DataTable insertedTable = dt.GetChanges(DataRowState.Added);
                                    if (insertedTable != null)
                                    {
                                        LogInfo("Found " + insertedTable.Rows.Count + " row(s) to add in " + dt.TableName + ".");

                                        int rowsinserted = adapter.Update(insertedTable);

                                        LogInfo("Inserted " + rowsinserted + " row(s) into " + dt.TableName + ".");
                                    }

                                    DataTable deletedTable = dt.GetChanges(DataRowState.Deleted);
                                    if (deletedTable != null)
                                    {
                                        LogInfo("Found " + deletedTable.Rows.Count + " row(s) to delete in " + dt.TableName + ".");

                                        int rowsinserted = adapter.Update(deletedTable);

                                        LogInfo("Deleted " + rowsinserted + " row(s) into " + dt.TableName + ".");
                                    }

                                    DataTable updatedTable = dt.GetChanges(DataRowState.Modified);
                                    if (updatedTable != null)
                                    {
                                        LogInfo("Found " + updatedTable.Rows.Count + " row(s) to modify in " + dt.TableName + ".");

                                        // Logs each column value of each modified row as
                                        // "name=value" before the update.
                                        for (int rowIndex = 0; rowIndex < updatedTable.Rows.Count; rowIndex++)
                                        {
                                            DataRow row = updatedTable.Rows[rowIndex];
                                            for (int columnIndex = 0; columnIndex < updatedTable.Columns.Count; columnIndex++)
                                            {
                                                LogInfo(updatedTable.Columns[columnIndex].ColumnName + "=" + row[columnIndex]);
                                            }
                                        }

                                        int rowsinserted = adapter.Update(updatedTable);

                                        LogInfo("Modified " + rowsinserted + " row(s) into " + dt.TableName + ".");
                                    }

                                    DataTable unchangedTable = dt.GetChanges(DataRowState.Unchanged);
                                    if (unchangedTable != null)
                                    {
                                        LogInfo("Found " + unchangedTable.Rows.Count + " unchanged rows in " + dt.TableName + ".");

                                        int rowsinserted = adapter.Update(unchangedTable);

                                        LogInfo("Unchanged " + rowsinserted + " row(s) into " + dt.TableName + ".");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (isOpen)
                {
                    CloseConnection(conn);
                }
            }
        }

        SQLiteCommand GetInsertCommandWithIdentity(DataTable dt, SQLiteCommandBuilder cb)
        {
            SQLiteCommand cmd = cb.GetInsertCommand();

            DataColumn col = dt.Columns[0];
            if (col.AutoIncrement == false)
            {
                return cmd;
            }

            SQLiteCommand insertCmd = new SQLiteCommand();
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("INSERT INTO [");
                sb.Append(dt.TableName);
                sb.Append("] ([");
                sb.Append(col.ColumnName);
                sb.Append(']');
                foreach (SQLiteParameter param in cmd.Parameters)
                {
                    sb.Append(", [");
                    sb.Append(param.SourceColumn);
                    sb.Append(']');
                }
                sb.Append(") VALUES (@id");

                insertCmd.Parameters.Add("@id", DbType.Int64, 0, col.ColumnName);

                foreach (SQLiteParameter param in cmd.Parameters)
                {
                    sb.Append(", ");
                    sb.Append(param.ParameterName);
                    insertCmd.Parameters.Add(param);
                }
                sb.Append(')');

                insertCmd.CommandText = sb.ToString();
                insertCmd.UpdatedRowSource = cmd.UpdatedRowSource;
                insertCmd.CommandType = cmd.CommandType;
                insertCmd.Connection = cmd.Connection;
            }
            catch
            {
                insertCmd.Dispose();
                throw;
            }

            return insertCmd;
        }

        /// <summary>
        /// Same insert-everything flow as MySqlCommitData, using SQLite adapter types. Here the
        /// SELECT quotes the table name in single quotes, and no command timeout is set.
        /// </summary>
        void SQLiteCommitData(DataSet ds)
        {
            SQLiteConnection conn = (SQLiteConnection) CreateConnection(ProviderLessConnectionString);
            bool isOpen = false;

            try
            {
                ds.AcceptChanges();

                isOpen = OpenConnection(conn);

                for (int nextTable = 0; nextTable < ds.Tables.Count; nextTable++)
                {
                    DataTable dt = ds.Tables[nextTable];
                    if (dt.Rows.Count > 0)
                    {
                        LogInfo(dt.Rows.Count + " row(s) in " + dt.TableName + ".");

                        using (SQLiteDataAdapter adapter = new SQLiteDataAdapter("SELECT * FROM '" + dt.TableName + "'", conn))
                        {
                            using (DataSet ds2 = new DataSet())
                            {
                                DataTable dt2 = adapter.FillSchema(ds2, SchemaType.Source, dt.TableName)[0];

                                using (SQLiteCommandBuilder cb = new SQLiteCommandBuilder(adapter))
                                {
                                    adapter.UpdateCommand = cb.GetUpdateCommand();
                                    adapter.InsertCommand = GetInsertCommandWithIdentity(dt2, cb);
                                    adapter.DeleteCommand = cb.GetDeleteCommand();

                                    LogInfo("InsertCommand: " + adapter.InsertCommand.CommandText);
                                    LogInfo("UpdateCommand: " + adapter.UpdateCommand.CommandText);
                                    LogInfo("DeleteCommand: " + adapter.DeleteCommand.CommandText);

                                    foreach (DataRow row in dt.Rows)
                                    {
                                        if (row.RowState == DataRowState.Unchanged)
                                        {
                                            row.SetAdded();
                                        }
                                    }

                                    DataTable insertedTable = dt.GetChanges(DataRowState.Added);
                                    if (insertedTable != null)
                                    {
                                        LogInfo("Found " + insertedTable.Rows.Count + " row(s) to add in " + dt.TableName + ".");

                                        int rowsinserted = adapter.Update(insertedTable);

                                        LogInfo("Inserted " + rowsinserted + " row(s) into " + dt.TableName + ".");
                                    }

                                    DataTable deletedTable = dt.GetChanges(DataRowState.Deleted);
                                    if (deletedTable != null)
                                    {
                                        LogInfo("Found " + deletedTable.Rows.Count + " row(s) to delete in " + dt.TableName + ".");

                                        int rowsinserted = adapter.Update(deletedTable);

                                        LogInfo("Deleted " + rowsinserted + " row(s) into " + dt.TableName + ".");
                                    }

                                    DataTable updatedTable = dt.GetChanges(DataRowState.Modified);
                                    if (updatedTable != null)
                                    {
                                        LogInfo("Found " + updatedTable.Rows.Count + " row(s) to modify in " + dt.TableName + ".");

                                        for (int rowIndex = 0; rowIndex < updatedTable.Rows.Count; rowIndex++)
                                        {
                                            DataRow row = updatedTable.Rows[rowIndex];
                                            for (int columnIndex = 0; columnIndex < updatedTable.Columns.Count; columnIndex++)
                                            {
                                                LogInfo(updatedTable.Columns[columnIndex].ColumnName + "=" + row[columnIndex]);
                                            }
                                        }

                                        int rowsinserted = adapter.Update(updatedTable);

                                        LogInfo("Modified " + rowsinserted + " row(s) into " + dt.TableName + ".");
                                    }

                                    DataTable unchangedTable = dt.GetChanges(DataRowState.Unchanged);
                                    if (unchangedTable != null)
                                    {
                                        LogInfo("Found " + unchangedTable.Rows.Count + " unchanged rows in " + dt.TableName + ".");

                                        int rowsinserted = adapter.Update(unchangedTable);

                                        LogInfo("Unchanged " + rowsinserted + " row(s) into " + dt.TableName + ".");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (isOpen)
                {
                    CloseConnection(conn);
                }
            }
        }

        /// <summary>
        /// Drops each procedure from GetDatabaseProcedures, and does nothing when the database does
        /// not exist. A failed drop is logged and the procedure moves to the end of the list, so it
        /// is retried after the others.
        /// </summary>
        void RemoveStoredProcedures()
        {
            if (!DatabaseExists())
            {
                return;
            }

            List<string> procedures = GetDatabaseProcedures();
            int failedInARow = 0;

            while(procedures.Count > 0)
            {
                string procedure = procedures[0];
                bool dropped = false;

                string sql = "DROP PROCEDURE " + GetEscapedTableName(procedure);

                try
                {
                    ExecuteSql(sql);

                    dropped = true;
                }
                catch(Exception ex)
                {
                    LogError(ex.ToString());
                }

                // Removes the current head of the list. A failed procedure is re-added at the end,
                // so the list works as a queue.
                procedures.Remove(procedure);

                if(!dropped)
                {
                    procedures.Add(procedure);

                    // every procedure left failed since the last one dropped
                    if(++failedInARow >= procedures.Count)
                    {
                        throw new OleDbHelperException("Could not drop stored procedures: " + string.Join(", ", procedures));
                    }
                }
                else
                {
                    failedInARow = 0;
                }
            }
        }

        /// <summary>
        /// Builds "CREATE TABLE &lt;name&gt; (col type, ...);" from the DataTable, using the table
        /// name exactly as given. A column marked Unique gets PRIMARY KEY and never NOT NULL. Any
        /// other non-nullable column gets NOT NULL. For columns Id (unique) and Name (non-null), it
        /// produces "CREATE TABLE T (Id &lt;type&gt; PRIMARY KEY, Name &lt;type&gt; NOT NULL);".
        /// </summary>
        string GenerateCreateTableScript(DataTable dt)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CREATE TABLE ");
            sb.Append(dt.TableName);
            sb.Append(" (");

            for (int crtColumn = 0; crtColumn < dt.Columns.Count; crtColumn++)
            {
                DataColumn column = dt.Columns[crtColumn];
                string columnName = PrepareColumn(column.ColumnName);
                string columnType = GetSqlDataType(column);

                sb.Append(columnName);
                sb.Append(" ");
                sb.Append(columnType);

                if (column.Unique)
                {
                    sb.Append(" PRIMARY KEY");
                }
                else if (column.AllowDBNull == false)
                {
                    sb.Append(" NOT NULL");
                }

                // Adds a comma after every column except the last.
                if (crtColumn != dt.Columns.Count - 1)
                {
                    sb.Append(", ");
                }
            }

            sb.Append(");");

            return sb.ToString();
        }

        /// <summary>
        /// Starting from GetDatabaseName, it adds an increasing counter until DatabaseExists
        /// reports the name free. The loop has no upper bound. Each candidate is rebuilt from
        /// DatabaseName rather than from the previous candidate, so suffixes go 1, 2, 3 instead of
        /// piling up.
        /// </summary>
        string GetUniqueDatabaseName()
        {
            string databaseName = GetDatabaseName();

            int i = 0;
            while (true)
            {
                LogInfo("Checking if database '" + databaseName + "' exists");

                if (!DatabaseExists(databaseName))
                {
                    LogInfo("Database '" + databaseName + "' is unique");
                    break;
                }

                i++;

                switch (Provider.ToLower())
                {
                    case "microsoft.jet.oledb.4.0":
                    case "sqlite":
                        // Path.GetDirectoryName returns null for a root path or a null name, which
                        // is rejected here.
                        string directoryName = Path.GetDirectoryName(DatabaseName);

                        if (directoryName == null)
                        {
                            throw new OleDbHelperException("Failed to get directory name");
                        }

                        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(DatabaseName);

                        if (fileNameWithoutExtension == null)
                        {
                            throw new OleDbHelperException("Failed to get directory name");
                        }

                        // Puts the counter before the extension: C:\db\app.db becomes
                        // C:\db\app1.db, then C:\db\app2.db.
                        databaseName = $@"{Path.Combine(directoryName, fileNameWithoutExtension)}{i}{Path.GetExtension(DatabaseName)}";
                        break;
                    case "sqloledb":
                    case "sybase.aseoledbprovider":
                    case "mysqlprov":
                    case "mssql":
                    case "microsoft.data.sqlclient":
                        // For server databases the counter is appended to the name: Sales becomes
                        // Sales1, then Sales2.
                        databaseName = $@"{DatabaseName}{i}";
                        break;
                    default:
                        throw new OleDbHelperException("Unknown provider: " + Provider);
                }
            }

            // File-based providers return only the bare file name (app1 for C:\db\app1.db). Server
            // providers return the full candidate name.
            switch (Provider.ToLower())
            {
                case "microsoft.jet.oledb.4.0":
                case "sqlite":
                    return Path.GetFileNameWithoutExtension(databaseName);
                case "sqloledb":
                case "sybase.aseoledbprovider":
                case "mysqlprov":
                case "mssql":
                case "microsoft.data.sqlclient":
                    return databaseName;
                default:
                    throw new OleDbHelperException("Unknown provider: " + Provider);
            }
        }

        /// <summary>
        /// Produces the file list for a database named uniqueDatabaseName, which defaults to
        /// DatabaseName. An existing database uses GetDatabaseFiles. Otherwise the list is planned
        /// per provider, and each entry then passes through MakeUniqueDatabaseFile.
        /// </summary>
        List<DatabaseFile> GetUniqueDatabaseFiles(string uniqueDatabaseName = null)
        {
            if (uniqueDatabaseName == null)
            {
                uniqueDatabaseName = DatabaseName;
            }

            LogInfo("OriginalConnectionString: " + OriginalConnectionString);
            LogInfo("ConnectionString: " + ConnectionString);
            LogInfo("OleDbConnectionString: " + OleDbConnectionString);
            LogInfo("MasterConnectionString: " + MasterConnectionString);
            LogInfo("MasterOleDbConnectionString: " + MasterOleDbConnectionString);

            List<DatabaseFile> databaseFiles = new List<DatabaseFile>();

            if (!DatabaseExists())
            {
                // MySQL gets an empty list, and SQLite gets a single entry pointing at
                // ServerAddress.
                switch (Provider.ToLower())
                {
                    case "mysqlprov":
                        break;
                    case "mssql":
                    case "microsoft.data.sqlclient":
                    case "sqloledb":
                    case "microsoft.jet.oledb.4.0":
                    case "sybase.aseoledbprovider":
                        string databasePath = GetDatabasePath();

                        // With path C:\Data and name Sales1, this plans C:\Data\Sales1_Data.MDF
                        // (type D) and then C:\Data\Sales1_Log.LDF (type L). Both have
                        // MaxSizeIn8KbPages -1 and 10 percent growth. The backslash is added here
                        // because GetDatabasePath returns the folder without a trailing one.
                        DatabaseFile file = new DatabaseFile
                        {
                            Type = "D",
                            Name = uniqueDatabaseName + "_Data",
                            PathFileName = databasePath + "\\" + uniqueDatabaseName + "_Data.MDF",
                            MaxSizeIn8KbPages = -1,
                            Growth = 10,
                            IsPercentGrowth = true
                        };

                        LogInfo(file.Name + " " + file.PathFileName);

                        databaseFiles.Add(file);

                        file = new DatabaseFile
                        {
                            Type = "L",
                            Name = uniqueDatabaseName + "_Log",
                            PathFileName = databasePath + "\\" + uniqueDatabaseName + "_Log.LDF",
                            MaxSizeIn8KbPages = -1,
                            Growth = 10,
                            IsPercentGrowth = true
                        };

                        LogInfo(file.Name + " " + file.PathFileName);

                        databaseFiles.Add(file);

                        // The FILESTREAM entry is added after the data and log files, only when
                        // EnableFilestream is set.
                        if (EnableFilestream)
                        {
                            databaseFiles.Add(CreateDatabaseFilestream(databasePath, uniqueDatabaseName));
                        }

                        break;
                    case "sqlite":
                        DatabaseFile sqliteFile = new DatabaseFile
                        {
                            Name = uniqueDatabaseName,
                            PathFileName = ServerAddress
                        };

                        databaseFiles.Add(sqliteFile);

                        break;
                    default:
                        throw new OleDbHelperException("Unknown provider: " + Provider);
                }
            }
            else
            {
                databaseFiles = GetDatabaseFiles();
            }

            // Every entry, planned or existing, passes through MakeUniqueDatabaseFile before the
            // list is returned.
            foreach (DatabaseFile databaseFile in databaseFiles)
            {
                MakeUniqueDatabaseFile(databaseFile);
            }

            return databaseFiles;
        }

        #endregion
    }
}
