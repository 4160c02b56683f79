/*
 * Provides database lifecycle operations across several providers: checking whether databases,
 * tables and server-side files or folders exist, dropping databases, running scripts, committing
 * or clearing dataset data, and building connection strings. Many public methods switch on the
 * lowercased Provider string. They then run a provider-specific SQL query, or for SQLite call the
 * local file system, and throw OleDbHelperException for unrecognised providers. Server-side file
 * work runs a T-SQL batch built from GetSpSqlPart1, an extended procedure call, GetSpSqlPart2 and
 * GetSpSqlPart3, wrapped by GetSqlAsStoredProcedure. RunSqlAsStoredProcedure then executes it on a
 * master connection, reads its output parameter and drops the procedure. Progress goes to
 * LogInfo/LogError and the DisplayMessage/LogMessage events.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Experimental.IO;
using ADODB;
using ADOX;
using FileSystemHelper;
using File = System.IO.File;
using MySql.Data.MySqlClient;
using Convert = System.Convert;
using DataColumn = System.Data.DataColumn;
using DataRelation = System.Data.DataRelation;
using DataSet = System.Data.DataSet;
using DataTable = System.Data.DataTable;
using System.Data.SQLite;
using Microsoft.Extensions.Logging;
using System.Text;
using ServiceController;
using ProcessHelper;

namespace OleDbHelper
{
	public partial class OleDbHelper : MarshalByRefObject
	{
		#region Public methods

		public bool DatabaseFileExists(string filePathName)
		{
			switch (Provider.ToLower())
			{
				case "sqlite":
					return File.Exists(filePathName);
				case "microsoft.jet.oledb.4.0":
				case "sqloledb":
				case "sybase.aseoledbprovider":
				case "mysqlprov":
				case "mssql":
				case "microsoft.data.sqlclient":
					LogInfo("Database path file name: " + filePathName);

					// The procedure name passed here must match the one passed to
					// RunSqlAsStoredProcedure, because that method executes the batch, calls the
					// procedure by this name and then drops it by this name.
					string sql = GetSqlAsStoredProcedure("#sp_executesql", GetFileExistsSql(filePathName, "@ReturnCode"));

					int returnCode = RunSqlAsStoredProcedure("#sp_executesql", sql, "@ReturnCode");

					return (returnCode == 1);
				default:
					throw new OleDbHelperException("Unknown provider: " + Provider);
			}
		}

		/// <summary>
		/// Unlike DatabaseFileExists, the batch reads xp_fileexist's IsDirectory column, so a path
		/// that names an existing regular file returns false here.
		/// </summary>
		public bool DatabaseFolderExists(string folderPath)
		{
			switch (Provider.ToLower())
			{
				case "sqlite":
					return Directory.Exists(folderPath);
				case "microsoft.jet.oledb.4.0":
				case "sqloledb":
				case "sybase.aseoledbprovider":
				case "mysqlprov":
				case "mssql":
				case "microsoft.data.sqlclient":
					LogInfo("Database path name: " + folderPath);

					string sql = GetSqlAsStoredProcedure("#sp_executesql", GetFolderExistsSql(folderPath, "@ReturnCode"));

					int returnCode = RunSqlAsStoredProcedure("#sp_executesql", sql, "@ReturnCode");

					return (returnCode == 1);
				default:
					throw new OleDbHelperException("Unknown provider: " + Provider);
			}
		}

		/// <summary>
		/// Builds a catalog lookup for the current provider and treats the table as present
		/// whenever ExecuteSqlScalar returns anything other than null.
		/// </summary>
		public bool TableExists(string tableName)
		{
			if (Provider == null)
				throw new OleDbHelperException("Provider is required");

			{
				LogInfo("Checking if table '" + tableName + "' exists...");
				bool exists = false;

				string sql;
				switch (Provider.ToLower())
				{
					case "sqloledb":
					case "mssql":
					case "microsoft.data.sqlclient":
						// Restricted to the current DatabaseName catalog and to BASE TABLE rows,
						// so a view with the requested name is not reported as a table.
						sql = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_CATALOG='" + EscapeSqlString(DatabaseName) + "' AND TABLE_TYPE='BASE TABLE' AND TABLE_NAME='" + EscapeSqlString(tableName) + "'";
						break;
					case "mysqlprov":
						// Both the schema and table names are lowercased before comparison, so a
						// mixed-case argument still matches a table stored in lowercase.
						sql = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA='" + EscapeSqlString(DatabaseName.ToLower()) + "' AND TABLE_NAME='" + EscapeSqlString(tableName.ToLower()) + "'";
						break;
					case "microsoft.jet.oledb.4.0":
					case "sybase.aseoledbprovider":
						throw new NotImplementedException();
					case "sqlite":
						// The type='table' filter excludes indexes, views and triggers that share
						// the name in sqlite_master.
						sql = "SELECT name FROM sqlite_master WHERE name='" + EscapeSqlString(tableName) + "' AND type='table'";
						break;
					default:
						throw new OleDbHelperException("Unknown provider: " + Provider);
				}

				object result = ExecuteSqlScalar(sql);

				if (result != null)
				{
					exists = true;
				}

				return exists;
			}
		}

		/// <summary>
		/// Counts activity for DatabaseName through a master connection. The provider query holds a
		/// {0} placeholder that is filled with the escaped database name before execution.
		/// </summary>
		public int GetNumberOfOpenConnections()
		{
			string sql;
			switch (Provider.ToLower())
			{
				case "sqloledb":
				case "mssql":
				case "microsoft.data.sqlclient":
					// Counts rows in sys.dm_exec_requests, so only sessions with a request running
					// at that moment are counted.
					sql = "select COUNT(database_id) FROM sys.dm_exec_requests with (nolock) WHERE DB_NAME(database_id) = '{0}'";
					break;
				case "mysqlprov":
					sql = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.PROCESSLIST WHERE db='{0}'";
					break;
				case "microsoft.jet.oledb.4.0":
				case "sybase.aseoledbprovider":
					throw new NotImplementedException();
				case "sqlite":
					// number of connections to a database not supported by SQLite
					return 0;
				default:
					throw new OleDbHelperException("Unknown provider: " + Provider);
			}

			var result = ExecuteSqlScalar(CreateMasterConnection(), string.Format(sql, EscapeSqlString(DatabaseName)), HidePassword(OleDbConnectionString) + " open connections");
			// The scalar is converted through its string form; for example a COUNT of 3 becomes
			// "3" and then 3.
			return int.Parse(result.ToString());
		}

		public bool DatabaseExists()
		{
			return DatabaseExists(GetDatabaseName());
		}

		/// <summary>
		/// Jet and SQLite treat databaseName as a file path and check it locally. Server providers
		/// look the name up in the server catalog on a master connection, because the target
		/// database itself may not exist yet.
		/// </summary>
		public bool DatabaseExists(string databaseName)
		{
			if (Provider == null)
				throw new OleDbHelperException("Provider is required");

			LogInfo(HidePassword(MasterOleDbConnectionString));

			{
				string sql;
				LogInfo(string.Format("Checking if database exists: {0}", databaseName));

				switch (Provider.ToLower())
				{
					case "microsoft.jet.oledb.4.0":
					case "sqlite":
						return File.Exists(databaseName);
					case "sqloledb":
					case "mssql":
					case "microsoft.data.sqlclient":
						sql = "SELECT name FROM sys.databases WHERE name = N'" + EscapeSqlString(databaseName) + "'";
						break;
					case "sybase.aseoledbprovider":
						sql = "select dbid from master..sysdatabases where name = '" + EscapeSqlString(databaseName) + "'";
						break;
					case "mysqlprov":
						sql = "SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = '" + EscapeSqlString(databaseName) + "'";
						break;
					default:
						throw new OleDbHelperException("Unknown provider: " + Provider);
				}

				LogInfo(sql);

				IDbConnection connection = CreateMasterConnection();

				// CloseConnection runs only when OpenConnection returned true, so the finally
				// block closes only what this method opened.
				bool connectionOpened = false;
				object databaseObject = null;
				try
				{
					connectionOpened = OpenConnection(connection);
					using (IDbCommand command = CreateCommand(sql, connection))
					{
						// ExecuteScalar yields null when the catalog query matches no row, which
						// makes the method return false.
						databaseObject = command.ExecuteScalar();
					}
				}
				catch (Exception ex)
				{
					// The error is logged with its full text and then rethrown unchanged, so
					// callers still see the original exception.
					LogError(ex.ToString());
					throw;
				}
				finally
				{
					if (connectionOpened)
						CloseConnection(connection);
				}

				return (databaseObject != null);
			}
		}

		/// <summary>
		/// Try to remove advisory lock
		/// </summary>
		/// <returns>
		/// Success code.
		/// True: replication lock have been removed successfully
		/// False: can't remove replication lock, lock owner process is still alive
		/// </returns>
		public bool UnlockDatabase()
		{
			{
				// The boolean returned by InternalLockDatabase is passed straight back to the
				// caller, with the meaning given in the summary above.
				return InternalLockDatabase(false);
			}
		}

		/// <summary>
		/// Create exclusive advisory lock
		/// </summary>
		public void LockDatabase()
		{
			// Any result from InternalLockDatabase is discarded here.
			InternalLockDatabase(true);
		}

		/// <summary>
		/// Run sql script on destination database using the GO word as delimiter
		/// </summary>
		/// <param name="sqlFileName">Full path name of the script to run</param>
		public void RunSqlFile(string sqlFileName, string outputFile = null, bool parseFile = true)
		{
			// Each attempt made by RetryAction calls InternalRunSqlFile again with the same file,
			// output file and parse flag, using NumberOfRetries and WaitRetriesInSeconds.
			RetryAction(() => InternalRunSqlFile(sqlFileName, outputFile, parseFile), NumberOfRetries, WaitRetriesInSeconds, 
				"Unable to execute sql file", string.Format("Unable to execute sql file: {0}", sqlFileName));
		}

		/// <summary>
		/// Copy the schema from source to destination
		/// </summary>
		/// <param name="destinationSchema">Empty dataset (unpopulated) schema object of the table you want to copy</param>
		/// <param name="ds">Dataset with data</param>
		public void CommitData(DataSet destinationSchema, DataSet ds)
		{
			// Remove source database tables that don't exist in destination database
			// Create a list of members to remove first
			List<string> toRemove = new List<string>();
			// Names are collected first and removed afterwards, because removing tables from
			// ds.Tables while enumerating it would throw InvalidOperationException. For example,
			// with ds holding A, B and C and the destination holding A and C, only B is removed.
			foreach (DataTable tbl in ds.Tables)
			{
				if (!destinationSchema.Tables.Contains(tbl.TableName))
					toRemove.Add(tbl.TableName);
			}

			// Found names of tables that don't exist in destination so remove them from the dataset
            foreach (string str in toRemove)
				ds.Tables.Remove(str);

			LogInfo(HidePassword(ConnectionString));

			// Jet and Sybase have no commit path and fall to the unknown-provider exception.
			switch (Provider.ToLower())
			{
				case "mssql":
				case "microsoft.data.sqlclient":
				case "sqloledb":
					SqlCommitData(ds);
					break;
				case "mysqlprov":
					MySqlCommitData(ds);
					break;
				case "sqlite":
					SQLiteCommitData(ds);
					break;
				default:
					throw new OleDbHelperException("Unknown provider: " + Provider);
			}
		}

		/// <summary>
		/// Remove the data of all tables, row by row, keyed on the first column
		/// </summary>
		public void RemoveData()
		{
			// Issues one DELETE per row of every table in the dataset returned by GetDataSet. When
			// the first column is not unique, one statement removes several rows and the later
			// statements for those rows affect nothing.
			DataSet destinationTableSchema = GetDataSet();
			foreach (DataTable tbl in destinationTableSchema.Tables)
			{
				foreach (DataRow dr in tbl.Rows)
				{
					string keyColumnName = tbl.Columns[0].ColumnName;

					// The delimiter is chosen from the .NET type of the first column, so string
					// and numeric keys are written with their own quoting.
					string delimiter = GetSqlDelimiter(tbl.Columns[0].DataType.FullName);

					// Single quotes in the key value are doubled, so a key of O'Neil is written as
					// O''Neil between the delimiters.
					string pkValue = EscapeSqlString(dr[keyColumnName].ToString());

					string sql = "DELETE FROM " + tbl.TableName + " WHERE " + GetEscapedTableName(keyColumnName) + " = " + delimiter + pkValue + delimiter;

					ExecuteSql(sql);
				}
			}
		}

		/// <summary>
		/// Does nothing when DatabaseExists reports no database. Otherwise it first closes the
		/// persistent connection and any other open connections to DatabaseName, so that those
		/// sessions cannot block the drop.
		/// </summary>
		public void DeleteDatabase()
		{
			if (DatabaseExists())
			{
				ClosePersistentConnection();

				CloseOpenConnections(DatabaseName);

				string strDatabaseName = DatabaseName ?? string.Empty;

				string sql;
				switch (Provider.ToLower())
				{
					case "mssql":
					case "microsoft.data.sqlclient":
					case "microsoft.jet.oledb.4.0":
					case "sqloledb":
					case "sybase.aseoledbprovider":
						// Closing brackets in the name are doubled so that the name stays one
						// identifier; for example a]b becomes [a]]b].
						sql = "DROP DATABASE [" + strDatabaseName.Replace("]", "]]") + "]";
						break;
					case "mysqlprov":
						// Backticks are doubled for MySQL quoting; for example a`b becomes `a``b`.
						sql = "DROP DATABASE `" + strDatabaseName.Replace("`", "``") + "`";
						break;
					case "sqlite":
						// Perform a garbage collection in order to force the 
						// underlying SQLite-Engine to release any lockings that it
						// might have kept on the SQLite-Database-File
						GC.Collect();
						// Waiting for finalizers after the collection lets undisposed SQLite
						// objects release their file handles before the file is deleted.
						GC.WaitForPendingFinalizers();
						// SQLite has no master connection dealie like the others, to drop it we just need to delete the file
						File.Delete(ServerAddress);

                        // Returning here skips the master-connection DROP below, which SQLite has
                        // no use for.
                        return;
					default:
						throw new OleDbHelperException("Unknown provider: " + Provider);
				}

				// The DROP runs on a master connection, because a server database cannot be
				// dropped from a session that is using it.
				ExecuteSql(CreateMasterConnection(), sql);
			}
		}

		/// <summary>
		/// Runs only when the database exists. Existing stored procedures are removed first, and
		/// then each non-empty file name is run in list order through RunSqlFile with its retry
		/// handling.
		/// </summary>
		public void AddStoredProcedures(List<string> storedProcedureFileList)
		{
			if (DatabaseExists())
			{
				// We're adding new ones, remove any existing ones first
				RemoveStoredProcedures();

				foreach (string fileName in storedProcedureFileList)
				{
					if(fileName.Length <= 0)
						continue;

					LogAndDisplayMessage(@"Running stored procedures sql script files on destination database: " + fileName);
					RunSqlFile(fileName);
				}
			}
		}

		/// <summary>
		/// Appends one CREATE TABLE script per table in dataset order, each followed by a line
		/// break. An empty dataset gives an empty string.
		/// </summary>
		public string GenerateCreateTablesScript(DataSet ds)
		{
			StringBuilder builder = new StringBuilder();

			foreach (DataTable tbl in ds.Tables)
			{
				builder.AppendLine(GenerateCreateTableScript(tbl));
			}

			return builder.ToString();
		}

		public void CreateTables(DataSet ds)
		{
			var script = GenerateCreateTablesScript(ds);
			// The scripts for all tables are sent as a single ExecuteSql call, not one call per
			// table.
			ExecuteSql(script);
		}

		public string GetEscapedPathName(string pathName)
		{
			switch (Provider.ToLower())
			{
				case "microsoft.jet.oledb.4.0":
				case "sqloledb":
				case "mssql":
				case "microsoft.data.sqlclient":
				case "sybase.aseoledbprovider":
				case "sqlite":
					return pathName;
				case "mysqlprov":
					// Backslash is an escape character in MySQL string literals, so each backslash
					// in the path is doubled; for example C:\data becomes C:\\data.
					return pathName.Replace(@"\", @"\\");
				default:
					throw new OleDbHelperException("Unknown provider: " + Provider);
			}
		}

		public string GetEscapedTableName(string tableName)
		{
			switch (Provider.ToLower())
			{
				case "microsoft.jet.oledb.4.0":
				case "sqloledb":
				case "mssql":
				case "microsoft.data.sqlclient":
				case "sybase.aseoledbprovider":
				case "sqlite":
					// Wrapping is skipped when the name already contains '[' anywhere. For
					// example, Orders becomes [Orders], while [dbo].[Orders] is returned as given.
					if (tableName.IndexOf("[", StringComparison.Ordinal) < 0)
						return "[" + tableName + "]";
					break;
				case "mysqlprov":
					// The same rule applies for MySQL with backticks; for example Orders becomes
					// `Orders`.
					if (tableName.IndexOf("`", StringComparison.Ordinal) < 0)
						return "`" + tableName + "`";
					break;
				default:
					throw new OleDbHelperException("Unknown provider: " + Provider);
			}

			return tableName;
		}

		#endregion

		#region Private methods

		#region Event handlers

		protected virtual void OnDisplayMessage(MessageEventArgs e)
		{
			// The null-conditional invoke makes raising the event a no-op when nothing is
			// subscribed.
			DisplayMessage?.Invoke(this, e);
		}

		protected virtual void OnLogMessage(MessageEventArgs e)
		{
			LogMessage?.Invoke(this, e);
		}
		#endregion

		/// <summary>
		/// Supplies the default key names (provider, data source, initial catalog, integrated
		/// security, user id, password) to the keyed overload.
		/// </summary>
		private static string BuildConnectionString(bool includeProvider, string provider, string serverAddress, string databaseName, string security, string username, string password, bool disableConnectionPooling, bool alwaysIncludeIntegratedSecurity = false, Dictionary<string, string> additionalConnectionOptions = null)
		{
			return BuildConnectionString(includeProvider, "provider", provider, "data source", serverAddress, "initial catalog", databaseName, "integrated security", security, "user id", username, "password", password, disableConnectionPooling, alwaysIncludeIntegratedSecurity, additionalConnectionOptions);
		}
		
		/// <summary>
		/// Parts go into a dictionary whose Add throws ArgumentException on a repeated key. That
		/// happens, for example, if additionalConnectionOptions contains "Pooling" while
		/// disableConnectionPooling is true. Keys are compared case-sensitively, so "pooling" and
		/// "Pooling" would both be kept.
		/// </summary>
		private static string BuildConnectionString(bool includeProvider, string providerKey, string provider, string serverAddressKey, string serverAddress, string databaseKey, string databaseName, string securityKey, string security, string usernameKey, string username, string passwordKey, string password, bool disableConnectionPooling, bool alwaysIncludeIntegratedSecurity = false, Dictionary<string, string> additionalConnectionOptions = null)
		{
			var connectionParts = new Dictionary<string, string>();
			if (includeProvider && !string.IsNullOrEmpty(providerKey))
			{
				connectionParts.Add(providerKey, provider);
			}
			connectionParts.Add(serverAddressKey, serverAddress);
			connectionParts.Add(databaseKey, databaseName);
			if (provider != null)
			{
				// MySQL and SQLite providers never receive an integrated security part.
				if (provider.ToLower() != "mysqlprov" && provider.ToLower() != "mysql.data.mysqlclient" && provider.ToLower() != "sqlite" && provider.ToLower() != "system.data.sqlite.ef6")
				{
					if (string.IsNullOrEmpty(security))
					{
						security = "false";
					}

					if (string.IsNullOrEmpty(securityKey))
					{
						securityKey = "integrated security";
					}

					// A null or empty security value becomes "false" and is then left out unless
					// alwaysIncludeIntegratedSecurity is set.
					if (security.ToLower() != "false" || alwaysIncludeIntegratedSecurity)
					{
						connectionParts.Add(securityKey, security);
					}
				}

				// SQLite providers never receive user or password parts, and an empty user name or
				// password is left out for the others.
				if (provider.ToLower() != "sqlite" && provider.ToLower() != "system.data.sqlite.ef6")
				{
					if (!string.IsNullOrEmpty(usernameKey) && !string.IsNullOrEmpty(username))
					{
						connectionParts.Add(usernameKey, username);
					}

					if (!string.IsNullOrEmpty(passwordKey) && !string.IsNullOrEmpty(password))
					{
						connectionParts.Add(passwordKey, password);
					}
				}

			}
			if (disableConnectionPooling)
			{
				connectionParts.Add("Pooling", "False");
			}
			if (additionalConnectionOptions != null)
			{
				foreach (KeyValuePair<string, string> kvp in additionalConnectionOptions)
				{
					connectionParts.Add(kvp.Key, kvp.Value);
				}
			}
			// For example, provider sqloledb with includeProvider true, server S, database D, no
			// security, user u and password p gives provider=sqloledb;data source=S;initial
			// catalog=D;user id=u;password=p; using the default keys.
			return string.Join(";", connectionParts.Select(x => x.Key + "=" + x.Value).ToArray()) + ";";
		}

		/// <summary>
		/// Maps a DataColumn's .NET type to a column type for CREATE TABLE scripts. Types not
		/// listed, such as System.Guid or System.Byte[], give null.
		/// </summary>
		private static string GetSqlDataType(DataColumn column)
		{
			string sqlDataType;
			switch (column.DataType.FullName)
			{
				case "System.Char":
				case "System.String":
					// A negative MaxLength, or the value 1073741823, maps to TEXT. Any other
					// length becomes nvarchar, for example MaxLength 50 gives nvarchar(50).
					if ((column.MaxLength < 0) || (column.MaxLength == 1073741823))
						sqlDataType = "TEXT";
					else
						sqlDataType = @"nvarchar(" + column.MaxLength + ")";
					break;
				case "System.DateTime":
				case "System.TimeSpan":
					sqlDataType = "datetime";
					break;
				case "System.Boolean":
				case "System.Byte":
				case "System.Int16":
				case "System.Int32":
					// Boolean, Byte and Int16 are widened to int along with Int32, so a Boolean
					// column is stored as an integer.
					sqlDataType = "int";
					break;
				case "System.Decimal":
					sqlDataType = "decimal(28, 10)";
					break;
				case "System.Int64":
					sqlDataType = "bigint";
					break;
				case "System.Double":
					sqlDataType = "float";
					break;
				default:
					sqlDataType = null;
					break;
			}
			return sqlDataType;
		}

		/// <summary>
		/// Escapes a value for use inside a single quoted sql string literal.
		/// </summary>
		/// <param name="value">The value to escape.</param>
		/// <returns></returns>
		private static string EscapeSqlString(string value)
		{
			// Only single quotes are handled, so the result is fit for single-quoted literals and
			// not for identifiers. A null input stays null, which string concatenation then treats
			// as empty.
			return value == null ? null : value.Replace("'", "''");
		}

		/// <summary>
		/// Replaces the password in a connection string so it can be logged.
		/// </summary>
		/// <param name="connectionString">The connection string.</param>
		/// <returns></returns>
		private string HidePassword(string connectionString)
		{
			if (string.IsNullOrEmpty(connectionString) || string.IsNullOrEmpty(Password))
				return connectionString;

			// This is a plain substring replacement, so every occurrence of the password text is
			// masked, including matches inside other parts of the string.
			return connectionString.Replace(Password, "*****");
		}

		/// <summary>
		/// Gets the file exist sql.
		/// </summary>
		/// <param name="filePath">The file path</param>
		/// <param name="returnParameterName">Name of the return parameter.</param>
		/// <returns></returns>
		private static string GetFileExistsSql(string filePath, string returnParameterName)
		{
			// The batch reads in order: the setup part, the xp_fileexist call, the part that
			// prints captured output, and the part that restores settings. The setup part ends
			// with an open INSERT INTO #Params2 ([output]), so the EXEC line that follows forms an
			// INSERT ... EXEC.
			string[] sql = {
			    GetSpSqlPart1("xp_fileexist"),
			    "EXEC xp_fileexist '" + EscapeSqlString(filePath) + "', " + returnParameterName + " OUT",
			    GetSpSqlPart2(),
			    GetSpSqlPart3("xp_fileexist")
			};

			return string.Join(Environment.NewLine, sql);
		}

		/// <summary>
		/// Gets the folder exist sql.
		/// </summary>
		/// <param name="folderPath">The file path</param>
		/// <param name="returnParameterName">Name of the return parameter.</param>
		/// <returns></returns>
		private static string GetFolderExistsSql(string folderPath, string returnParameterName)
		{
			// The first xp_fileexist call completes the INSERT left open by the setup part. A
			// second call fills #temp with xp_fileexist's three result columns, and the return
			// parameter is set to 1 only if a row has IsDirectory=1, otherwise 0.
			string[] sql = {
				GetSpSqlPart1("xp_fileexist"),
				string.Format("EXEC xp_fileexist '{0}', {1} OUT", EscapeSqlString(folderPath), returnParameterName),
				"CREATE TABLE #temp (FileExists int, IsDirectory int, ParentDirExists int)",
				string.Format("INSERT INTO #temp EXEC xp_fileexist '{0}'", EscapeSqlString(folderPath)),
				"IF EXISTS(SELECT IsDirectory FROM #temp WHERE IsDirectory=1)",
				string.Format("SELECT {0} = 1", returnParameterName),
				"ELSE",
				string.Format("SELECT {0} = 0", returnParameterName),
				"DROP TABLE #temp",
				GetSpSqlPart2(),
				GetSpSqlPart3("xp_fileexist")
			};

			return string.Join(Environment.NewLine, sql);
		}

		/// <summary>
		/// Gets the command shell sql.
		/// </summary>
		/// <param name="command">The command.</param>
		/// <returns></returns>
		private static string GetCmdShellSql(string command)
		{
			// The command text has its single quotes doubled so that it survives the quoted
			// literal. A return code of 1 from xp_cmdshell raises a severity 16 error, which
			// surfaces on the client as an exception.
			string[] sql = {
			    GetSpSqlPart1("xp_cmdshell"),
			    "EXEC @ReturnCode = xp_cmdshell '" + EscapeSqlString(command) + "'",
			    GetSpSqlPart2(),
			    "IF @ReturnCode = 1",
			    "BEGIN",
			    "	RAISERROR('The command failed.', 16, 1)",
			    "END",
			    GetSpSqlPart3("xp_cmdshell"),
			};

			return string.Join(Environment.NewLine, sql);
		}

		private static string GetSpSqlPart1(string storedProcedureName)
		{
			string[] sql = {
				@"DECLARE @UserName NVARCHAR(30)",
				@"SET @UserName = CURRENT_USER",
                @"PRINT @UserName", 
                @"SET @UserName = SYSTEM_USER",
                @"PRINT @UserName",
				@"-- Verify that user is an admin",
				@"IF ISNULL(CAST(IS_SRVROLEMEMBER('SYSADMIN') AS INT), 0) <> 1",
				@"BEGIN",
				@"       RAISERROR('You are not a member of the sysadmin server role therefore cannot execute this script. Script is aborting.', 16, 1)",
				@"       RETURN -1",
				@"END",
				@"SET NOCOUNT ON",
				@"DECLARE @AdvancedOptionsEnabled BIT",
				@"DECLARE @XP_Enabled BIT",
				@"DECLARE @i INT",
				@"IF OBJECT_ID('tempdb..#Params', 'TABLE') IS NOT NULL",
				@"       DROP TABLE #Params",
				@"CREATE TABLE #Params (",
				@"       [name] NVARCHAR(200) COLLATE SQL_Latin1_General_CP1_CI_AS NOT NULL PRIMARY KEY CLUSTERED,",
				@"       minimum BIGINT,",
				@"     maximum BIGINT,",
				@"     config_value BIGINT,",
				@"       run_value BIGINT)",
				@"INSERT INTO #Params ([name], minimum, maximum, config_value, run_value)",
				@"EXEC sp_configure 'show advanced options'",
				@"SELECT @AdvancedOptionsEnabled = run_value FROM #Params",
						
				@"DELETE FROM #Params",
				@"-- Make sure that advanced options is true.",
				@"-- If not, set it to true and the reset it to false later.",
				@"IF @AdvancedOptionsEnabled = 0",
				@"BEGIN",
				@"       EXEC sp_configure 'show advanced options', 1",
				@"       RECONFIGURE WITH OVERRIDE",
				@"END",
						
				@"INSERT INTO #Params ([name], minimum, maximum, config_value, run_value)",
				@"EXEC sp_configure",
				@"-- Check that xp_sp is enabled. This is only needed",
				@"-- for versions after SQL 2000.",
				@"IF EXISTS(SELECT * FROM #Params WHERE [name] = '" + storedProcedureName + @"')",
				@"BEGIN",
				@"       SELECT @XP_Enabled = run_value",
				@"       FROM #Params",
				@"       WHERE [name] = '" + storedProcedureName + @"'",
				@"       IF @XP_Enabled = 0",
				@"       BEGIN",
				@"               EXEC sp_configure '" + storedProcedureName + @"', 1",
				@"               RECONFIGURE WITH OVERRIDE",
				@"       END",
				@"END",

				@"CREATE TABLE #Params2 ([output] NVARCHAR(500) COLLATE SQL_Latin1_General_CP1_CI_AS)",
				@"INSERT INTO #Params2 ([output])"
			};

			return string.Join(Environment.NewLine, sql);
		}

		/// <summary>
		/// Walks #Params2 with a cursor and PRINTs each captured output line, so the output reaches
		/// the client as informational messages.
		/// </summary>
		private static string GetSpSqlPart2()
		{
			string[] sql = {
				@"DECLARE @output NVARCHAR(500)",
				@"DECLARE temp_cursor CURSOR FOR",
				@"SELECT * FROM #Params2",
				@"OPEN temp_cursor",
				@"-- Perform the first fetch.",
				@"FETCH NEXT FROM temp_cursor",
				@"INTO @output",
				@"-- Check @@FETCH_STATUS to see if there are any more rows to fetch.",
				@"WHILE @@FETCH_STATUS = 0",
				@"BEGIN",
				@"  -- This is executed as long as the previous fetch succeeds.",
				@"  PRINT @output",
				@"  FETCH NEXT FROM temp_cursor",
				@"  INTO @output",
				@"END",
				@"CLOSE temp_cursor",
				@"DEALLOCATE temp_cursor"
			};

			return string.Join(Environment.NewLine, sql);
		}

		private static string GetSpSqlPart3(string storedProcedureName)
		{
			string[] sql = {
				@"-- Restore server configuration to previous state if needed.",
				@"IF @XP_Enabled = 0",
				@"BEGIN",
				"\t\tEXEC sp_configure '" + storedProcedureName + "', 0",
				"\t\tRECONFIGURE WITH OVERRIDE",
				@"END",
				@"IF @AdvancedOptionsEnabled = 0",
				@"BEGIN",
				"\t\tEXEC sp_configure 'show advanced options', 0",
				"\t\tRECONFIGURE WITH OVERRIDE",
				@"END",
				@"RETURN @ReturnCode"
			};

			return string.Join(Environment.NewLine, sql);
		}

		private void LogAndDisplayMessage(string message)
		{
			// Sends the same text both to the log and to DisplayMessage subscribers.
			LogInfo(message);
			OnDisplayMessage(new MessageEventArgs(message));
		}

		private string BuildConnectionString()
		{
			// Includes the provider key and the configured connectionOptions, for the current
			// DatabaseName.
			return BuildConnectionString(true, true);
		}

		private string BuildConnectionString(bool includeProvider, string databaseName)
		{
			return BuildConnectionString(includeProvider, databaseName, true);
		}

		private string BuildConnectionString(bool includeProvider, bool includeConnectionOptions, bool alwaysIncludeIntegratedSecurity = false)
		{
			return BuildConnectionString(includeProvider, DatabaseName, includeConnectionOptions, alwaysIncludeIntegratedSecurity);
		}

		private string BuildConnectionString(bool includeProvider, string databaseName, bool includeConnectionOptions, bool alwaysIncludeIntegratedSecurity = false)
		{
			// Passes the instance's key names and credentials to the static builder.
			// connectionOptions is passed only when includeConnectionOptions is true.
			return BuildConnectionString(includeProvider, providerKey, Provider, databaseServerKey, ServerAddress, databaseKey, databaseName, securityKey, serverAuthentication, usernameKey, UserName, passwordKey, Password, DisableConnectionPooling, alwaysIncludeIntegratedSecurity, includeConnectionOptions ? connectionOptions : null);
		}

		private string BuildEntityFrameworkProviderConnectionString(Dictionary<string, string> additionalConnectionOptions = null)
		{
			return BuildEntityFrameworkProviderConnectionString(Provider, ServerAddress, DatabaseName, serverAuthentication, username, password, DisableConnectionPooling, additionalConnectionOptions);
		}

		/// <summary>
		/// Starts from a null string, which concatenation treats as empty. The OLE DB providers get
		/// a Provider= prefix, then fall through with goto to the shared Data Source part.
		/// </summary>
		private string GetOleDbConnectionString(string strDatabaseName)
		{
			{
				string connectionString = null;

				switch (Provider.ToLower())
				{
					case "microsoft.jet.oledb.4.0":
					case "sybase.aseoledbprovider":
					case "sqloledb":
						connectionString = connectionString + "Provider=" + Provider + ";";
						goto case "mssql";
					case "mssql":
					case "microsoft.data.sqlclient":
					case "mysqlprov":
					case "sqlite":
					case "system.data.sqlclient":
					case "mysql.data.mysqlclient":
					case "system.data.sqlite.ef6":
						connectionString = connectionString + "Data Source=" + ServerAddress + ";";

						// Jet connection strings stop after Data Source. They carry no catalog,
						// security or credentials.
						if (String.Compare(Provider, "microsoft.jet.oledb.4.0", StringComparison.OrdinalIgnoreCase) != 0)
						{
							connectionString = connectionString + databaseKey + "=" + strDatabaseName + ";";

							if (Provider.ToLower() != "mysqlprov" && Provider.ToLower() != "sqlite")
							{
								if (string.IsNullOrEmpty(serverAuthentication))
								{
									// The defaults here are written back into the
									// serverAuthentication and securityKey fields, so they persist
									// for later connection strings.
									serverAuthentication = "false";
								}

								if (string.IsNullOrEmpty(securityKey))
								{
									securityKey = "integrated security";
								}

								// The security part is added only when UsesWindowsAuthentication
								// is true, whatever serverAuthentication holds.
								if (UsesWindowsAuthentication)
								{
									connectionString = connectionString + securityKey + "=" + serverAuthentication + ";";
								}
							}

							if (Provider.ToLower() != "sqlite")
							{
								if (string.IsNullOrEmpty(usernameKey))
								{
									usernameKey = "User Id";
								}

								if (string.IsNullOrEmpty(passwordKey))
								{
									passwordKey = "Password";
								}

								// For any provider other than SQLite and Jet, the user and
								// password parts are always appended, even when they are empty,
								// for example User Id=;Password=;. The default key names are also
								// stored back into the fields.
								connectionString = connectionString + usernameKey + "=" + UserName + ";" + passwordKey + "=" +
												   Password + ";";
							}
						}
						break;
					default:
						throw new OleDbHelperException("Unknown provider: " + Provider);
				}


				if (DisableConnectionPooling)
				{
					switch (Provider.ToLower())
					{
						case "microsoft.jet.oledb.4.0":
						case "sybase.aseoledbprovider":
						case "sqloledb":
							// Disable connection pooling for OLE DB providers
							connectionString += "OLE DB Services=-4;";
							break;
						case "mysqlprov":
						case "mysql.data.mysqlclient":
							// Disable connection pooling for MySQL
							connectionString += "Pooling=False;allow user variables = true;use procedure bodies=false;CharSet=utf8;";
							break;
						case "mssql":
						case "microsoft.data.sqlclient":
						case "sqlite":
						case "system.data.sqlclient":
						case "system.data.sqlite.ef6":
							// Disable connection pooling for SQL Server .NET Data Provider
							connectionString += "Pooling=False;";
							break;
						default:
							throw new OleDbHelperException("Unknown provider: " + Provider);
					}
				}

				return connectionString;
			}
		}

		private string GetMasterDatabaseName()
		{
			// For SQLite the value is the name of its schema table, not a separate database.
			switch (Provider.ToLower())
			{
				case "microsoft.jet.oledb.4.0":
				case "sybase.aseoledbprovider":
				case "sqloledb":
				case "mssql":
				case "microsoft.data.sqlclient":
					return "master";
				case "mysqlprov":
					return "mysql";
				case "sqlite":
					return "sqlite_master";
				default:
					throw new OleDbHelperException("Unknown provider: " + Provider);
			}
		}

		private DialogResult DisplayRetryMessageBox(string caption, string message)
		{
			// Without the owner option the dialog is shown with a null owner. The caller receives
			// either Retry or Cancel.
			WindowWrapper owner = null;
			if (SetRetryDialogOwnerByProcessName)
			{
				owner = new WindowWrapper(RetryDialogOwnerProcessName);
			}
		    return MessageBox.Show(owner, message, caption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Question);
		}

		private string GetSqlServerServiceLogonUserName()
		{
			{
				// Each of the three server queries uses its own master connection and must return
				// a non-empty string; otherwise the method throws. The client host name is only
				// logged.
				var clientMachineName = ExecuteSqlReturnString(CreateMasterConnection(), "SELECT HOST_NAME()");
				if (clientMachineName.Length == 0)
				{
					throw new OleDbHelperException("Could not get client machine name");
				}
				var machineName = ExecuteSqlReturnString(CreateMasterConnection(), "SELECT SERVERPROPERTY('MachineName')");
				if (machineName.Length == 0)
				{
					throw new OleDbHelperException("Could not get machine name");
				}
				var serviceName = ExecuteSqlReturnString(CreateMasterConnection(), "SELECT @@servicename");
				if (serviceName.Length == 0)
				{
					throw new OleDbHelperException("Could not get service name");
				}

				LogInfo("ClientMachineName: " + clientMachineName);

				// Only the text before the first backslash is kept; for example HOST\INST becomes
				// HOST.
				string[] outputStrings = machineName.Split(new[] {'\\'});

				if (outputStrings.Length > 1)
				{
					machineName = outputStrings[0];
				}

				LogInfo("MachineName: " + machineName);

				// Named instances run as Windows services called MSSQL$ followed by the instance
				// name, so SQLEXPRESS becomes MSSQL$SQLEXPRESS, while MSSQLSERVER is left
				// unchanged.
				if (String.Compare(serviceName, "mssqlserver", StringComparison.OrdinalIgnoreCase) != 0)
				{
					// It's a non-default SQL Server instance
					serviceName = "MSSQL$" + serviceName;
				}

				LogInfo("ServiceName: " + serviceName);

				var service = new ServiceController.ServiceController(serviceName, machineName, serverDomain, serverUsername, serverPassword);

				string loggedOnUserName = service.LogOnUserName;

				// If the user is using the local system account, the logon
				// user name will be prefaced with a '.\'
				if ((loggedOnUserName.IndexOf(@".\", StringComparison.Ordinal) == 0) && (loggedOnUserName.Length > 2))
				{
					loggedOnUserName = loggedOnUserName.Substring(2, loggedOnUserName.Length - 2);
				}

				return loggedOnUserName;
			}
		}

		/// <summary>
		/// Runs the batch, then reuses the same command to call storedProcedureName as a stored
		/// procedure with an Int32 output parameter, whose value is returned. All of this happens
		/// on one master connection, because a #-prefixed temporary procedure is visible only to
		/// the session that created it.
		/// </summary>
		private int RunSqlAsStoredProcedure(string storedProcedureName, string sql, string returnParameterName)
		{
			{
				int returnCode = 0;

				IDbConnection connection = CreateMasterConnection();

				bool connectionOpened = false;
				try
				{
					// The info-message handler is attached before the connection opens, so PRINT
					// output from the batch is captured.
					HookInfoMessageEvent(connection);

					connectionOpened = OpenConnection(connection);

					using (IDbCommand command = CreateCommand(sql, connection))
					{
						LogInfo(command.CommandText);
						command.ExecuteNonQuery();

						command.CommandText = storedProcedureName;
						command.CommandType = CommandType.StoredProcedure;

						IDataParameter returnCodeParameter = CreateInt32Parameter(returnParameterName);
						returnCodeParameter.Direction = ParameterDirection.Output;
						command.Parameters.Add(returnCodeParameter);

						LogInfo(command.CommandText);
						command.ExecuteNonQuery();

						// The output value is parsed from its string form. A DBNull value gives an
						// empty string, and int.Parse then throws FormatException.
						returnCode = int.Parse(((IDataParameter)command.Parameters[returnParameterName]).Value.ToString());

					}
				}
				catch (OleDbException ex)
				{
					// Every OleDbError in the exception is logged separately before the exception
					// is rethrown.
					foreach (OleDbError error in ex.Errors)
					{
						LogError("OleDbError NativeError: " + error.NativeError.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
							+ "OleDbError Message: " + error.Message + Environment.NewLine
							+ "OleDbError Source: " + error.Source + Environment.NewLine
							+ "OleDbError SQLState: " + error.SQLState);
					}
					throw;
				}
				catch (Exception ex)
				{
					LogInfo(ex.ToString());
					throw;
				}
				finally
				{
					// Drop the stored procedure

					try
					{
						// The drop is attempted whether or not the call succeeded. Its own failure
						// is only logged, so any original exception still reaches the caller, and
						// the inner finally still closes the connection.
						using (IDbCommand command = CreateCommand(@"DROP PROCEDURE " + storedProcedureName, connection))
						{
							command.CommandType = CommandType.Text;
							LogInfo(command.CommandText);
							command.ExecuteNonQuery();
						}
					}
					catch (Exception ex)
					{
						LogError(ex.ToString());
					}
					finally
					{
						if (connectionOpened)
							CloseConnection(connection);
					}
				}

				return returnCode;
			}
		}

		private bool UserExists(string userName)
		{
			string sql = string.Format(@"SELECT COUNT(*) from sys.database_principals where name = '{0}'", EscapeSqlString(userName));

			// The cast unboxes the scalar directly, which works because COUNT(*) returns an int on
			// SQL Server.
			return ((int)ExecuteSqlScalar(ProviderLessConnectionString, sql, "User exists")) > 0;
		}

		private bool LoginExists(string userName)
		{
			string sql = string.Format(@"SELECT COUNT(*) from sys.server_principals where name = '{0}'", EscapeSqlString(userName));

			return ((int) ExecuteSqlScalar(ProviderLessConnectionString, sql, "Login exists")) > 0;
		}

		private void GrantPermissionsOnDatabaseFile(string dataFile, string userName, string permissions, bool runLocal = false, bool includeAllSubdirectories = false)
		{
			{
				// LocalSystem or an empty name is replaced by the localized account name of the
				// LocalSystem SID with its domain removed, for example NT AUTHORITY\SYSTEM becomes
				// SYSTEM.
				if (userName == "LocalSystem" || userName.Length == 0)
				{
					SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
					IdentityReference reference = sid.Translate(typeof(NTAccount));
					userName = reference.Value.Split('\\')[1];
				}

				List<string> parameters = new List<string> { "\"" + dataFile + "\"" };

				if (includeAllSubdirectories)
				{
					parameters.Add("/T");
				}

				// The cacls arguments are the quoted path, then /T when recursing, then /E to edit
				// the existing ACL and /G "user":permissions to grant access.
				parameters.AddRange(new[] { "/E", "/G", "\"" + userName + "\":" + permissions });

				var arguments = string.Join(" ", parameters);
				// With runLocal set, cacls.exe from this machine's System folder is run through
				// ProcessHelper and the method returns without checking any exit code.
				if (runLocal)
				{
					var process = new ProcessHelper.ProcessHelper(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), string.Format("{0}.exe", "cacls")), arguments);

					process.StartProcess(true, true, true);

					return;
				}

				string sql = GetSqlAsStoredProcedure("#sp_executesql", GetCmdShellSql(string.Format("{0} {1}", "cacls", arguments)));

				int returnCode = RunSqlAsStoredProcedure("#sp_executesql", sql, "@ReturnCode");
				// On the server path, any nonzero return code from xp_cmdshell throws an exception
				// that includes the full batch text.
				if (returnCode != 0)
				{
					throw new OleDbHelperException(sql + " returned " + returnCode.ToString(CultureInfo.InvariantCulture));
				}
			}
		}

		/// <summary>
		/// Moves (renames) the database file on the database server.
		/// </summary>
		/// <param name="sourceDataFile">The source data file.</param>
		/// <param name="destinationDataFile">The destination data file.</param>
		private void MoveDatabaseFile(string sourceDataFile, string destinationDataFile)
		{
			// The move runs as a shell command on the database server through xp_cmdshell, with
			// both paths wrapped in double quotes.
			string sql = GetSqlAsStoredProcedure("#sp_executesql", GetCmdShellSql("move \"" + sourceDataFile + "\" \"" + destinationDataFile + "\""));

			int returnCode = RunSqlAsStoredProcedure("#sp_executesql", sql, "@ReturnCode");
			if (returnCode != 0)
			{
				throw new OleDbHelperException(sql + " returned " + returnCode.ToString(CultureInfo.InvariantCulture));
			}

			// A zero return code is not taken as proof. The destination is then checked as a file
			// and as a folder, each check being its own server round trip, and the method throws
			// if neither exists.
			if (!DatabaseFileExists(destinationDataFile) && !DatabaseFolderExists(destinationDataFile))
			{
				throw new OleDbHelperException("MoveDatabaseFile(" + sourceDataFile + ", " + destinationDataFile + ") failed.");
			}
		}

		#endregion
	}
}
