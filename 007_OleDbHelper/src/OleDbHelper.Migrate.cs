/*
 * Parses a provider connection string into separate settings, rebuilds connection strings from
 * them, and runs a full database migration from a source database into a destination. Migrate
 * first handles the single-purpose modes (delete, verify connection, verify existence, run a
 * script, execute SQL), then reads the source schema, creates a uniquely named temporary database
 * beside the destination, locks the databases, and hands everything to MigrateInternal.
 * MigrateInternal builds the tables, copies data table by table in pages ordered by the first
 * primary key column, applies constraints, stored procedures and indexes, then moves the temporary
 * database onto the destination. Helpers that point at the same connection share one
 * PersistentConnection object. The finally block in Migrate closes, unlocks and deletes according
 * to flags set along the way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Data.SQLite;
using ADOX;
using System.Reflection;
using System.Data.Common;
using Microsoft.Win32;
using System.Data.Sql;
using ServiceController;
using ProcessHelper;
using System.Collections.Specialized;
using CustomXmlSerializer;
using MySql.Data.MySqlClient;
using FileSystemHelper;
using ZetaLongPaths;
using Microsoft.Extensions.Logging;

namespace OleDbHelper
{
	public partial class OleDbHelper : MarshalByRefObject
	{
		/// <summary>
		/// Holds every keyword the constructor does not recognise, with its original spelling and
		/// value. Dictionary.Add throws on a repeated unrecognised key with the same casing.
		/// </summary>
		private readonly Dictionary<string, string> connectionOptions = new Dictionary<string, string>();
		/// <summary>
		/// Records which spelling supplied the provider. If a keyword appears more than once, the
		/// last occurrence wins. Being readonly, it is set only by the constructor.
		/// </summary>
		private readonly string providerKey;
		/// <summary>
		/// Records which of the five server keywords was used, for example "server" or "data
		/// source".
		/// </summary>
		private readonly string databaseServerKey;
		/// <summary>
		/// Records which of "initial catalog", "catalog" or "database" supplied the database name.
		/// </summary>
		private readonly string databaseKey;
		/// <summary>
		/// This and the next four fields are set only by the longest constructor; the other
		/// constructors leave them false or null.
		/// </summary>
		private readonly bool grantPermissionsOnDatabaseFiles;
		private readonly string databaseServiceUsername;
		private readonly string serverDomain;
		private readonly string serverUsername;
		private readonly string serverPassword;
		private readonly ILogger logger;

		/// <summary>
		/// Copied onto the source, destination and temporary helpers in Migrate. It gates the
		/// open-connection logging.
		/// </summary>
		public bool DetailedLogging { get; set; } = true;
		public bool DisplayRetryDialogs { get; set; } = true;

		/// <summary>
		/// Mutable backing fields. The username and password setters forward their values to
		/// MySqlUtilities, as do the server address and database name setters.
		/// </summary>
		private string serverAddress;
		private string serverAuthentication;
		private string username;
		private string password;
		private string provider;
		private string databaseName;
		/// <summary>
		/// Holds the raw value of the integrated security or trusted_connection keyword.
		/// UsesWindowsAuthentication interprets it.
		/// </summary>
		private string securityKey;
		private string usernameKey;
		private string passwordKey;

		/// <summary>
		/// Runs first in every constructor chain. MySqlUtilities must exist before the parsing
		/// constructor calls the ServerAddress, UserName, Password and DatabaseName setters,
		/// because those setters write into it.
		/// </summary>
		public OleDbHelper(ILogger logger = null)
		{
			this.NumberOfRetries = 5;
			this.WaitRetriesInSeconds = 30;
			this.MySqlUtilities = new MySqlUtilities(logger);
			this.logger = logger;
		}

		/// <summary>
		/// Parses "key=value;key=value" text. Settings are applied in the order they appear, and
		/// that order matters for SQLite (see DatabaseName).
		/// </summary>
		public OleDbHelper(string connectionString, ILogger logger = null)
				: this(logger)
		{
			this.OriginalConnectionString = connectionString;

			// Example: "Provider=sqlite;Data Source=C:\db\a.sqlite;" yields three pieces. The last
			// piece is empty and is skipped by the key check below.
			string[] settings = connectionString.Split(';');

			foreach (string setting in settings)
			{
				// A count of 2 keeps any further '=' inside the value, so "Password=a=b" gives
				// "a=b". A piece with no '=' gives a null value.
				string[] pair = setting.Split(new[] { '=' }, 2);
				string key = pair[0];

				if (!string.IsNullOrEmpty(key))
				{
					string value = null;
					if (pair.Length > 1)
					{
						value = pair[1];
					}

					// Matching is case-insensitive but the key is not trimmed, so " Server" with a
					// leading space goes to the default branch and is stored as an extra option.
					switch (key.ToLower())
					{
						case "provider":
							this.providerKey = "provider";
							// The Provider setter normalises aliases. Because it runs before later
							// keys are parsed, "Provider=sqlite;Data
							// Source=x\old.sqlite;Database=new" rewrites the path to x\new.sqlite.
							// If Database comes before Data Source, no rewrite happens.
							this.Provider = value;
							break;
						case "data source":
							this.databaseServerKey = "data source";
							this.ServerAddress = value;
							break;
						case "server":
							this.databaseServerKey = "server";
							this.ServerAddress = value;
							break;
						case "address":
							this.databaseServerKey = "address";
							this.ServerAddress = value;
							break;
						case "addr":
							this.databaseServerKey = "addr";
							this.ServerAddress = value;
							break;
						case "network address":
							this.databaseServerKey = "network address";
							this.ServerAddress = value;
							break;
						case "initial catalog":
							this.databaseKey = "initial catalog";
							this.DatabaseName = value;
							break;
						case "catalog":
							this.databaseKey = "catalog";
							this.DatabaseName = value;
							break;
						case "database":
							this.databaseKey = "database";
							this.DatabaseName = value;
							break;
						case "integrated security":
							this.securityKey = "integrated security";
							this.serverAuthentication = value;
							break;
						case "trusted_connection":
							this.securityKey = "trusted_connection";
							this.serverAuthentication = value;
							break;
						case "user id":
							this.usernameKey = "user id";
							this.UserName = value;
							break;
						case "uid":
							this.usernameKey = "uid";
							this.UserName = value;
							break;
						case "password":
							this.passwordKey = "password";
							this.Password = value;
							break;
						case "pwd":
							this.passwordKey = "pwd";
							this.Password = value;
							break;
						case "pooling":
							if (value == null)
							{
								break;
							}

							// && binds tighter than ||. "no" gives true and "yes" gives false. Any
							// other value goes through bool.Parse, so "false" gives true and
							// "true" gives false, while text such as "0" makes bool.Parse throw
							// FormatException.
							this.DisableConnectionPooling = value.ToLower() == "no" || value.ToLower() != "yes" && !bool.Parse(value);
							break;
						default:
							this.connectionOptions.Add(key, value);
							break;
					}
				}
			}

			// An empty connection string splits into a single empty piece, produces no settings,
			// and is allowed without a provider. Any non-empty string must name one.
			if (this.Provider == null && connectionString != string.Empty)
			{
				throw new OleDbHelperException("Provider not specified in connection string");
			}
		}

		/// <summary>
		/// Parses the connection string through the chained constructor first, then stores the
		/// impersonation and file-permission settings used by the destination and temporary
		/// helpers.
		/// </summary>
		public OleDbHelper(
						string connectionString, bool grantPermissionsOnDatabaseFiles, string databaseServiceUsername,
						string serverDomain, string serverUsername, string serverPassword, ILogger logger = null)
				: this(connectionString, logger)
		{
			this.grantPermissionsOnDatabaseFiles = grantPermissionsOnDatabaseFiles;
			this.databaseServiceUsername = databaseServiceUsername;
			this.serverDomain = serverDomain;
			this.serverUsername = serverUsername;
			this.serverPassword = serverPassword;
		}

		public event DisplayMessageEventHandler DisplayMessage;

		public event LogMessageEventHandler LogMessage;

		public string ProviderName { get; set; }

		public int NumberOfRetries { get; set; }

		public int WaitRetriesInSeconds { get; set; }

		/// <summary>
		/// Set on the temporary helper from options.DatabaseCollation before CreateDatabase is
		/// called.
		/// </summary>
		public string Collation { get; set; }

		public string Provider
		{
			get
			{
				return this.provider;
			}

			set
			{
				// Maps each alias to a short provider name and ProviderName to the ADO.NET
				// invariant name. For example, "System.Data.SqlClient" gives provider "mssql" and
				// ProviderName "system.data.sqlclient". An unlisted value such as "SQLOLEDB" is
				// kept as written and leaves ProviderName unchanged, so callers compare through
				// ToLower.
				switch (value.ToLower())
				{
					case "mssql":
					case "system.data.sqlclient":
						value = "mssql";
						this.ProviderName = "system.data.sqlclient";
						break;
					case "microsoft.data.sqlclient":
						value = "microsoft.data.sqlclient";
						this.ProviderName = "microsoft.data.sqlclient";
						break;
					case "mysqlprov":
					case "mysql.data.mysqlclient":
						value = "mysqlprov";
						this.ProviderName = "mysql.data.mysqlclient";
						break;
					case "sqlite":
					case "system.data.sqlite.ef6":
						value = "sqlite";
						this.ProviderName = "system.data.sqlite.ef6";
						break;
				}

				this.provider = value;
			}
		}

		/// <summary>
		/// These derived strings are rebuilt on every read, so they reflect later changes to
		/// DatabaseName or ServerAddress.
		/// </summary>
		public string ProviderLessConnectionString => this.BuildConnectionString(false, true);

		public string ProviderLessConnectionStringWithIntegratedSecurity =>
						this.BuildConnectionString(false, true, true);

		public string EntityFrameworkProviderConnectionString =>
						this.BuildEntityFrameworkProviderConnectionString(null);

		public string ConnectionString => this.BuildConnectionString();

		public bool UsesWindowsAuthentication
		{
			get
			{
				// Null or empty means SQL authentication. Any other value except "false" (compared
				// case-insensitively), such as "SSPI" or "true", counts as Windows authentication.
				if (string.IsNullOrEmpty(this.serverAuthentication))
				{
					return false;
				}

				return this.serverAuthentication.ToLower() != "false";
			}
		}

		/// <summary>
		/// Targets the provider's master database name in place of DatabaseName.
		/// </summary>
		public string MasterConnectionString => this.BuildConnectionString(
						true, this.GetMasterDatabaseName());

		public string MasterOleDbConnectionString => this.GetOleDbConnectionString(
						this.GetMasterDatabaseName());

		public string OleDbConnectionString => this.GetOleDbConnectionString(this.DatabaseName);

		public string OriginalConnectionString { get; }

		public string DatabaseName
		{
			get
			{
				return this.databaseName;
			}

			// For SQLite with a known file path, the file name follows the database name. For
			// example, serverAddress "C:\data\old.sqlite" and value "tmp1" give
			// "C:\data\tmp1.sqlite". Path.GetDirectoryName returns null for a root path, which
			// throws here.
			set
			{
				this.databaseName = value;
				if (this.Provider != null && this.Provider.ToLower() == "sqlite".ToLower() && this.serverAddress != null)
				{
					string directoryName = Path.GetDirectoryName(this.serverAddress);
					if (directoryName == null)
					{
						throw new OleDbHelperException("Failed to get directory name");
					}

					this.serverAddress = Path.Combine(directoryName, value + ".sqlite");
				}

				this.MySqlUtilities.DatabaseName = value;
			}
		}

		public string ServerAddress
		{
			get
			{
				return this.serverAddress;
			}
			// The setter is internal, so only this assembly can change the address. It keeps
			// MySqlUtilities in step with it.
			internal set
			{
				this.serverAddress = value;
				this.MySqlUtilities.ServerAddress = value;
			}
		}

		public string UserName
		{
			get
			{
				return this.username;
			}
			internal set
			{
				this.username = value;
				this.MySqlUtilities.Username = value;
			}
		}

		public string Password
		{
			get
			{
				return this.password;
			}
			internal set
			{
				this.password = value;
				this.MySqlUtilities.Password = value;
			}
		}

		public bool DisableConnectionPooling { get; set; }

		public bool AutoShrink { get; set; }

		public bool AutoClose { get; set; }

		public bool SetRetryDialogOwnerByProcessName { get; set; }

		public string RetryDialogOwnerProcessName { get; set; }

		public bool EnableFilestream { get; set; }

		private MySqlUtilities MySqlUtilities { get; set; }

		/// <summary>
		/// True only when a connection object is present and its State is Open.
		/// </summary>
		private bool HasPersistentConnection =>
						this.PersistentConnection != null
						&& this.PersistentConnection.State == ConnectionState.Open;

		/// <summary>
		/// May be the same object as another helper's connection. Migrate assigns the source's
		/// connection to the destination, and the destination's to the temporary helper, when
		/// IsSameConnection matches.
		/// </summary>
		private IDbConnection PersistentConnection { get; set; }

		private string SqlBulkCopyConnectionString => this.BuildConnectionString(false, false);

		/// <summary>
		/// Raises the LogMessage event and, when a logger was supplied, also writes the message at
		/// Information level.
		/// </summary>
		public void LogConnection(string message)
		{
			this.OnLogMessage(message);
			this.logger?.LogInformation(message, "Connection");
		}

		public void LogSchema(string message)
		{
			this.OnLogMessage(message);
			this.logger?.LogInformation(message, "Schema");
		}

		/// <summary>
		/// Wraps the text in MessageEventArgs for the event-raising overload.
		/// </summary>
		private void OnLogMessage(string message)
		{
			this.OnLogMessage(new MessageEventArgs(message));
		}

		/// <summary>
		/// Returns 0 on success and 1 when a verify-only check fails. Any other failure propagates
		/// as an exception after the finally block has run its cleanup.
		/// </summary>
		public int Migrate(MigrateOptions options)
		{
			LogInfo(DateTime.Now.ToString(CultureInfo.InvariantCulture));
			LogInfo($"Activated in runtime {RuntimeEnvironment.GetSystemVersion()}");

			// Passwords are masked before logging, both inside the connection strings and in the
			// impersonation settings. Boolean options always print, because "False" is not empty.
			Dictionary<string, object> args = new Dictionary<string, object>
			{
				{ "Source Database Connection String", MaskConnectionStringPassword(options.SourceDatabaseConnectionString) },
				{ "Destination Database Connection String", MaskConnectionStringPassword(options.DestinationDatabaseConnectionString) },
				{ "Database Update Assembly", options.DatabaseUpdateAssembly },
				{ "Database Constraints Creation Script", options.DatabaseConstraintsCreationScript },
				{ "Database Default Data Script", options.DatabaseDefaultDataScript },
				{ "Database Stored Procedure Script Files", options.DatabaseStoredProcedureFiles },
				{ "Database Index Script Files", options.DatabaseIndexFiles },
				{ "SQL Script", options.SqlScript },
				{ "SQL Script Output File", options.SqlScriptOutputFile },
				{ "Execute Sql", options.ExecuteSql },
				{ "Execute Sql Output File", options.ExecuteSqlOutputFile },
				{ "ServiceUserName", options.ServiceUserName },
				{ "SourceImpersonateUserDomain", options.SourceImpersonateUserDomain },
				{ "SourceImpersonateUserName", options.SourceImpersonateUserName },
				{ "SourceImpersonateUserPassword", MaskSecret(options.SourceImpersonateUserPassword) },
				{ "DestinationImpersonateUserDomain", options.DestinationImpersonateUserDomain },
				{ "DestinationImpersonateUserName", options.DestinationImpersonateUserName },
				{ "DestinationImpersonateUserPassword", MaskSecret(options.DestinationImpersonateUserPassword) },
				{ "GrantPermission", options.GrantPermission },
				{ "GrantPermissionUserDomain", options.GrantPermissionUserDomain },
				{ "GrantPermissionUserName", options.GrantPermissionUserName },
				{ "Delete Destination Rows Before Insert", options.DeleteDestinationRowsBeforeInsert },
				{ "Use Creation Script", options.UseCreationScript },
				{ "Verify Connection Only", options.VerifyConnectionOnly },
				{ "Verify Database Exists Only", options.VerifyDatabaseExistsOnly },
				{ "Invoke Before Update Method Only", options.InvokeBeforeUpdateMethodOnly },
				{ "Run SQL Script Only", options.RunSqlScriptOnly },
				{ "Delete Database", options.DeleteDatabase },
				{ "Execute Sql Only", options.ExecuteSqlOnly },
				{ "Maximum Rows Per Read", options.MaxRowsPerRead },
				{ "AutoShrink", options.AutoShrink },
				{ "AutoClose", options.AutoClose },
				{ "DetailedLogging", this.DetailedLogging },
				{ "GrantPermissionsOnDatabaseFiles", options.GrantPermissionsOnDatabaseFiles },
				{ "BackupDatabase", options.BackupDatabase },
				{ "DatabaseCollation", options.DatabaseCollation },
				{ "DisplayRetryDialogs", this.DisplayRetryDialogs }
			};

			// The script file list is added only when present, joined as "a.sql, b.sql".
			if (options.DatabaseCreationScriptFiles != null)
			{
				args.Add("Database Creation Script", string.Join(", ", options.DatabaseCreationScriptFiles));
			}

			// Null or empty values are left out, which is why MaskSecret hands back an empty
			// secret unchanged.
			foreach (KeyValuePair<string, object> pair in args)
			{
				if (pair.Value != null && pair.Value.ToString() != string.Empty)
				{
					LogInfo(pair.Key + ": " + pair.Value);
				}
			}

			// These are declared outside the try block so the finally block can see them. The two
			// flags decide which cleanup steps run.
			OleDbHelper source = null;
			OleDbHelper destination = null;
			OleDbHelper temp = null;
			bool sourceDatabaseExists = false;
			bool destinationDatabaseExists = false;
			DataSet sourceDataSet = null;

			try
			{
				// The source never gets file permissions or a service user. Its retry and dialog
				// settings are copied from this instance.
				source = new OleDbHelper(
								options.SourceDatabaseConnectionString, false, null, options.SourceImpersonateUserDomain,
								options.SourceImpersonateUserName, options.SourceImpersonateUserPassword, this.logger)
				{
					DetailedLogging = this.DetailedLogging,
					DisplayRetryDialogs = this.DisplayRetryDialogs,
					SetRetryDialogOwnerByProcessName = this.SetRetryDialogOwnerByProcessName,
					RetryDialogOwnerProcessName = this.RetryDialogOwnerProcessName,
					NumberOfRetries = this.NumberOfRetries,
					WaitRetriesInSeconds = this.WaitRetriesInSeconds
				};

				// Returns before any existence check. Both flags stay false and temp stays null,
				// so the finally block does nothing.
				if (options.DeleteDatabase)
				{
					source.DeleteDatabase();
					return 0;
				}

				// Returns 0 when the source can be reached and 1 when it cannot.
				if (options.VerifyConnectionOnly)
				{
					bool canConnect = source.CanConnect();
					return canConnect ? 0 : 1;
				}

				LogAndDisplayMessage("Checking if source database exists...");
				LogInfo($"Source Database Connection String: {MaskConnectionStringPassword(source.ConnectionString)}");
				sourceDatabaseExists = source.DatabaseExists();

				if (options.VerifyDatabaseExistsOnly)
				{
					LogInfo("Verified if database exists.");
					if (sourceDatabaseExists)
					{
						return 0;
					}
					return 1;
				}

				// Runs the script whether or not the source database exists.
				if (options.RunSqlScriptOnly)
				{
					source.RunSqlFile(options.SqlScript, options.SqlScriptOutputFile, true);
					return 0;
				}

				// Does nothing when the database is missing, yet still returns 0.
				if (options.ExecuteSqlOnly)
				{
					if (sourceDatabaseExists)
					{
						if (options.ExecuteSqlOutputFile.Length > 0)
						{
							// The SQL is written to a temporary file because output capture goes
							// through RunSqlFile. The file is deleted even if the run throws.
							string tempSqlFile = Path.GetTempFileName();
							try
							{
								File.WriteAllText(tempSqlFile, options.ExecuteSql);
								source.RunSqlFile(tempSqlFile, options.ExecuteSqlOutputFile, true);
							}
							finally
							{
								File.Delete(tempSqlFile);
							}
						}
						else
						{
							source.ExecuteSql(options.ExecuteSql);
						}
					}
					return 0;
				}

				// The persistent connection is opened before BeforeUpdate so the update class and
				// the schema read work over it. The finally block closes it because
				// sourceDatabaseExists is now true.
				if (sourceDatabaseExists)
				{
					LogInfo("Source database exists.");

					source.EstablishPersistentConnection();

					// Passes 0 retries and 0 seconds, whereas the data reads pass NumberOfRetries
					// and WaitRetriesInSeconds.
					RetryAction(
						() =>
						{
							this.BeforeUpdate(options.DatabaseUpdateAssembly, options.DatabaseUpdateClassName, source);
						},
						0,
						0,
						"Failed to validate database integrity",
						"Failed to validate database integrity.  Please fix the following issues in the database and then try again.");

					if (options.InvokeBeforeUpdateMethodOnly)
					{
						return 0;
					}

					LogAndDisplayMessage("Retrieving database schema from source database...");
					// sourceDataSet stays null when the source is missing. MigrateInternal uses
					// that to choose between copying data and running the default data script.
					sourceDataSet = source.GetSchema();
				}

				// Stops here when only BeforeUpdate was requested, whether or not the source
				// existed.
				if (!sourceDatabaseExists && options.InvokeBeforeUpdateMethodOnly)
				{
					return 0;
				}

				// source database can be null
				destination = new OleDbHelper(
								options.DestinationDatabaseConnectionString, options.GrantPermissionsOnDatabaseFiles,
								options.ServiceUserName, options.DestinationImpersonateUserDomain,
								options.DestinationImpersonateUserName, options.DestinationImpersonateUserPassword, this.logger)
				{
					DetailedLogging = this.DetailedLogging,
					DisplayRetryDialogs = this.DisplayRetryDialogs,
					SetRetryDialogOwnerByProcessName = this.SetRetryDialogOwnerByProcessName,
					RetryDialogOwnerProcessName = this.RetryDialogOwnerProcessName,
					NumberOfRetries = this.NumberOfRetries,
					WaitRetriesInSeconds = this.WaitRetriesInSeconds,
					AutoClose = options.AutoClose,
					AutoShrink = options.AutoShrink,
					EnableFilestream = this.EnableFilestream
				};

				// The destination helper has just been built from the destination connection
				// string, carrying the caller's dialog, retry, AutoClose, AutoShrink and
				// Filestream settings.
				LogAndDisplayMessage("Checking if destination database exists...");
				LogInfo($"Destination Database Connection String: {MaskConnectionStringPassword(destination.ConnectionString)}");
				destinationDatabaseExists = destination.DatabaseExists();

				if (destinationDatabaseExists)
				{
					LogInfo("Destination database exists");
					// When source and destination are the same connection, the destination reuses
					// the source's open connection. This can allow a fast path that skips data
					// migration entirely.
					if (source.IsSameConnection(destination))
					{
						destination.PersistentConnection = source.PersistentConnection;

						if (CanSkipDataMigration(options.DatabaseUpdateAssembly, options.DatabaseUpdateClassName, source))
						{
							LogInfo("Skipping data migration.");

							if (CanSkipStoredProcedureUpdate(options.DatabaseUpdateAssembly, options.DatabaseUpdateClassName, source))
							{
								LogInfo("Skipping stored procedure update.");
							}
							else if (!string.IsNullOrEmpty(options.DatabaseStoredProcedureFiles))
							{
								// A semicolon-separated list, so "a.sql;b.sql" gives two entries.
								List<string> storedProcedureFiles = new List<string>(options.DatabaseStoredProcedureFiles.Split(';'));
								destination.AddStoredProcedures(storedProcedureFiles);
							}

							LogInfo("Calling OnUpdated.");
							// The fast path still calls OnUpdated before returning 0. The finally
							// block then closes the shared connection and calls UnlockDatabase on
							// the destination.
							this.OnUpdated(options.DatabaseUpdateAssembly, options.DatabaseUpdateClassName, source);
							return 0;
						}
					}

					// The backup is taken before RemoveData, so it captures the destination's rows
					// before they are deleted.
					if (options.BackupDatabase)
					{
						LogAndDisplayMessage("Backing up database...");
						destination.BackupDatabase(null, false, false, null, null);
					}

					if (options.DeleteDestinationRowsBeforeInsert)
					{
						LogAndDisplayMessage("Deleting all data in destination database...");
						destination.RemoveData();
					}
				}
				else
				{
					LogInfo("Destination database does not exist");
				}

				LogAndDisplayMessage("Creating temporary destination database...");
				// The temporary helper is built from the destination's settings, so it first
				// points at the destination database. Its properties are copied one by one after
				// creation.
				temp = Create(
								options.DestinationDatabaseConnectionString, options.GrantPermissionsOnDatabaseFiles,
								options.ServiceUserName, options.DestinationImpersonateUserDomain,
								options.DestinationImpersonateUserName, options.DestinationImpersonateUserPassword, this.logger);

				temp.DetailedLogging = this.DetailedLogging;
				temp.DisplayRetryDialogs = this.DisplayRetryDialogs;
				temp.SetRetryDialogOwnerByProcessName = this.SetRetryDialogOwnerByProcessName;
				temp.RetryDialogOwnerProcessName = this.RetryDialogOwnerProcessName;
				temp.NumberOfRetries = this.NumberOfRetries;
				temp.WaitRetriesInSeconds = this.WaitRetriesInSeconds;
				temp.EnableFilestream = this.EnableFilestream;

				// Renames the temporary database to a name the destination reports as unused. For
				// SQLite the DatabaseName setter also moves the file path. A null name is left
				// alone.
				if (temp.DatabaseName != null)
				{
					temp.DatabaseName = destination.GetUniqueDatabaseName();
				}

				List<DatabaseFile> tempDatabaseFiles;
				// When the destination exists, its files determine the temporary file placement.
				// Otherwise the temporary helper works out its own.
				if (destinationDatabaseExists)
				{
					tempDatabaseFiles = destination.GetUniqueDatabaseFiles(temp.DatabaseName);
				}
				else
				{
					tempDatabaseFiles = temp.GetUniqueDatabaseFiles(null);
				}

				LogInfo("Temporary destination database name: " + temp.DatabaseName);

				temp.AutoClose = options.AutoClose;
				temp.AutoShrink = options.AutoShrink;
				temp.Collation = options.DatabaseCollation;
				// Collation, AutoClose and AutoShrink are all set before this call, since they are
				// part of database creation.
				temp.CreateDatabase(tempDatabaseFiles, false);

				if (destinationDatabaseExists)
				{
					LogAndDisplayMessage("Locking destination database...");
					// The return value records whether a connection was open. The lock is taken
					// with that connection closed, and the connection is reopened only if it was
					// open before.
					bool closePersistentConnection = destination.ClosePersistentConnection();
					destination.LockDatabase();
					if (closePersistentConnection)
					{
						destination.EstablishPersistentConnection();
					}
				}

				// If the temporary helper shares the destination's connection, the destination's
				// lock and connection are reused. Otherwise the temporary database gets its own
				// lock and connection, which the finally block releases and deletes.
				if (temp.IsSameConnection(destination))
				{
					temp.PersistentConnection = destination.PersistentConnection;
				}
				else
				{
					LogAndDisplayMessage("Locking temporary destination database...");
					temp.LockDatabase();
					temp.EstablishPersistentConnection();
				}

				MigrateInternal(source, sourceDataSet, temp, destination, options);
			}
			finally
			{
				// Errors raised during cleanup are only logged, so an exception from the main body
				// is not replaced by one from cleanup.
				try
				{
					if (sourceDatabaseExists)
					{
						source.ClosePersistentConnection();
					}

					if (destinationDatabaseExists)
					{
						destination.ClosePersistentConnection();
						destination.UnlockDatabase();
					}

					// Skipped when temp shares the destination's connection, so a shared
					// connection is closed only once, through the destination.
					if (temp != null && !temp.IsSameConnection(destination))
					{
						temp.ClosePersistentConnection();

						if (!options.VerifyConnectionOnly && !options.VerifyDatabaseExistsOnly && !options.RunSqlScriptOnly && !options.ExecuteSqlOnly)
						{
							temp.DeleteDatabase();
						}
					}

					// Releases the rows still held in the schema data set.
					if (sourceDataSet != null)
					{
						sourceDataSet.Clear();
					}
				}
				catch (Exception ex)
				{
					LogError(ex.ToString());
				}
			}
			return 0;
		}

		/// <summary>
		/// Runs every step against the temporary helper, moves the result onto the destination, and
		/// deletes the source only when provider or database name differ.
		/// </summary>
		private void MigrateInternal(
						OleDbHelper source, DataSet sourceDataSet, OleDbHelper temp, OleDbHelper destination,
						MigrateOptions options)
		{
			// Empty entries in the creation script list are skipped. Otherwise the tables are
			// built from the source schema.
			if (options.UseCreationScript)
			{
				LogAndDisplayMessage("Running creation sql script on temporary destination database...");
				foreach (string databaseCreationScriptFile in options.DatabaseCreationScriptFiles)
				{
					if (databaseCreationScriptFile.Length > 0)
					{
						temp.RunSqlFile(databaseCreationScriptFile, null, true);
					}
				}
			}
			else
			{
				LogAndDisplayMessage("Creating tables in temporary destination database...");
				temp.CreateTables(sourceDataSet);
			}

			using (DataSet tempEmptyDataSet = new DataSet())
			{
				// Fills an empty data set with the temporary database's table schema.
				// UpdateAndCommitData receives it together with the filled source data set.
				temp.FillTableSchema(tempEmptyDataSet);

				if (sourceDataSet == null)
				{
					if (!string.IsNullOrEmpty(options.DatabaseDefaultDataScript))
					{
						LogAndDisplayMessage("Running default data sql script on destination database...");
						temp.RunSqlFile(options.DatabaseDefaultDataScript, null, true);
					}
				}
				else
				{
					LogAndDisplayMessage("Migrating data in database...");

					// Switching off constraint checks lets a page of child rows load into the
					// DataSet without its parent rows being present.
					sourceDataSet.EnforceConstraints = false;

					// This is the work queue. A table is re-queued at the end when its rows could
					// not be committed or memory ran out.
					StringCollection tableNames = new StringCollection();
					foreach (DataTable dataTable in sourceDataSet.Tables)
					{
						tableNames.Add(dataTable.TableName);
					}

					// prevents infinite loops
					int nLoopsAfterFailureCount = 0;
					int nCount = 0;

					while (tableNames.Count > 0)
					{
						// prevents infinite loops
						if (tableNames.Count == nCount)
						{
							nLoopsAfterFailureCount += 1;
						}
						else
						{
							nLoopsAfterFailureCount = 0;
						}
						// nCount holds the queue length from the previous pass. For a queue [A, B]
						// where both are re-queued, pass 2 sets the counter to 1 and pass 3 sets
						// it to 2 and throws. Any pass that removes a table resets the counter to
						// 0.
						if (nLoopsAfterFailureCount >= 2)
						{
							throw new OleDbHelperException("Database cannot be migrated due to unexpected inconsistencies");
						}
						nCount = tableNames.Count;

						string strTableName = tableNames[0];

						// The same escaping is used later for the primary key column name.
						string escapedTableName = source.GetEscapedTableName(strTableName);

						// Makes the ToString calls below format numbers and dates in en-US form,
						// such as 1.5 rather than 1,5, and that text is spliced into the paging
						// WHERE clause. The setting stays on the thread after this method returns.
						Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
						LogAndDisplayMessage(string.Format("Migrating data in database table \"{0}\"...", strTableName));

						bool removeTable = false;

						LogInfo(strTableName);

						// The table can be missing if the data set has been cleaned up, so the
						// schema is reloaded.
						if (!sourceDataSet.Tables.Contains(strTableName))
						{
							// the data set must have been cleaned up, so refresh it
							LogAndDisplayMessage("Retrieving database schema from source database...");
							sourceDataSet = source.GetSchema();
						}

						// Starting at MaxRowsPerRead makes the paging loop run at least once. Only
						// the first primary key column is used for paging; the string form is
						// spliced into SQL and the object form is passed as a parameter.
						int nRowsAdded = options.MaxRowsPerRead;
						DataColumn primaryKeyColumn = null;
						string lastPrimaryKeyValueInDataTable = null;
						object lastPrimaryKeyValue = null;

						// make sure the table has a primary key
						if (sourceDataSet.Tables[strTableName].PrimaryKey.Length > 0)
						{
							// get the primary key from the data schema
							primaryKeyColumn = sourceDataSet.Tables[strTableName].PrimaryKey[0];
						}

						bool outOfMemoryExceptionThrown = false;
						// A full page asks for another page, and a short page ends the loop. With
						// 1000 rows per read and 2500 rows, the reads return 1000, 1000 and 500.
						// With exactly 2000 rows, a final read returns 0.
						while (nRowsAdded == options.MaxRowsPerRead || outOfMemoryExceptionThrown)
						{
							string sql;
							object lastPrimaryKeyParameter = null;
							outOfMemoryExceptionThrown = false;

							// Without a primary key, each read fetches the whole table.
							if (primaryKeyColumn == null)
							{
								// if there is no primary key, just get all the rows
								sql = "SELECT * FROM " + escapedTableName;
							}
							else
							{
								string escapedPrimaryKeyColumnName = source.GetEscapedTableName(primaryKeyColumn.ColumnName);

								switch (source.Provider.ToLower())
								{
									case "mssql":
									case "microsoft.data.sqlclient":
									case "sqloledb":
									case "microsoft.jet.oledb.4.0":
									case "sybase.aseoledbprovider":
										// get the TOP rows
										if (string.IsNullOrEmpty(lastPrimaryKeyValueInDataTable))
										{
											if (primaryKeyColumn.DataType == typeof(Guid))
											{
												lastPrimaryKeyValueInDataTable = Guid.Empty.ToString();
											}

											// The first page has no lower bound and takes the top
											// rows in key order.
											sql = "SELECT TOP " + options.MaxRowsPerRead + " * FROM " + escapedTableName + " ORDER BY " + escapedPrimaryKeyColumnName;
										}
										else
										{
											string primaryKeyDataType = primaryKeyColumn.DataType.FullName;

											if (primaryKeyDataType == typeof(string).FullName || primaryKeyDataType == typeof(DateTime).FullName || primaryKeyDataType == typeof(Guid).FullName)
											{
												// String, DateTime and Guid keys are quoted, with
												// single quotes doubled, so O'Neil becomes
												// 'O''Neil'. Other key types are spliced in
												// unquoted, for example "> 1000".
												sql = "SELECT TOP " + options.MaxRowsPerRead + " * FROM " + escapedTableName + " WHERE " + escapedPrimaryKeyColumnName + " > '" + lastPrimaryKeyValueInDataTable.Replace("'", "''") + "' ORDER BY " + escapedPrimaryKeyColumnName;
											}
											else
											{
												sql = "SELECT TOP " + options.MaxRowsPerRead + " * FROM " + escapedTableName + " WHERE " + escapedPrimaryKeyColumnName + " > " + lastPrimaryKeyValueInDataTable + " ORDER BY " + escapedPrimaryKeyColumnName;
											}
										}
										break;
									case "mysqlprov":
										if (string.IsNullOrEmpty(lastPrimaryKeyValueInDataTable))
										{
											sql = "SELECT * FROM " + escapedTableName + " ORDER BY " + escapedPrimaryKeyColumnName + " LIMIT " + options.MaxRowsPerRead;
										}
										else
										{
											string primaryKeyDataType = primaryKeyColumn.DataType.FullName;

											if (primaryKeyDataType == typeof(string).FullName)
											{
												// For MySQL string keys, backslashes are doubled
												// before quotes, so a\b'c becomes 'a\\b''c'.
												// Non-string keys are bound through
												// @LastPrimaryKeyValue instead.
												sql = "SELECT * FROM " + escapedTableName + " WHERE " + escapedPrimaryKeyColumnName + " > '" + lastPrimaryKeyValueInDataTable.Replace("\\", "\\\\").Replace("'", "''") + "' ORDER BY " + escapedPrimaryKeyColumnName + " LIMIT " + options.MaxRowsPerRead;
											}
											else
											{
												sql = "SELECT * FROM " + escapedTableName + " WHERE " + escapedPrimaryKeyColumnName + " > @LastPrimaryKeyValue ORDER BY " + escapedPrimaryKeyColumnName + " LIMIT " + options.MaxRowsPerRead;
												lastPrimaryKeyParameter = lastPrimaryKeyValue;
											}
										}
										break;
									case "sqlite":
										if (string.IsNullOrEmpty(lastPrimaryKeyValueInDataTable))
										{
											sql = "SELECT * FROM " + escapedTableName + " ORDER BY " + escapedPrimaryKeyColumnName + " LIMIT " + options.MaxRowsPerRead;
										}
										else
										{
											string primaryKeyDataType = primaryKeyColumn.DataType.FullName;

											if (primaryKeyDataType == typeof(string).FullName)
											{
												// SQLite only needs quotes doubled. Non-string keys
												// are again passed as a parameter.
												sql = "SELECT * FROM " + escapedTableName + " WHERE " + escapedPrimaryKeyColumnName + " > '" + lastPrimaryKeyValueInDataTable.Replace("'", "''") + "' ORDER BY " + escapedPrimaryKeyColumnName + " LIMIT " + options.MaxRowsPerRead;
											}
											else
											{
												sql = "SELECT * FROM " + escapedTableName + " WHERE " + escapedPrimaryKeyColumnName + " > @LastPrimaryKeyValue ORDER BY " + escapedPrimaryKeyColumnName + " LIMIT " + options.MaxRowsPerRead;
												lastPrimaryKeyParameter = lastPrimaryKeyValue;
											}
										}
										break;
									default:
										// Raised for any provider outside the listed names,
										// including unnormalised names such as unknown OLE DB
										// providers.
										throw new OleDbHelperException("Unknown provider: " + source.Provider);
								}
							}

							LogInfo(sql);

							// Set only when memory ran out and no rows were loaded, which sends
							// the table to the back of the queue.
							bool outOfMemory = false;
							string retryDialogMessage =
									$"Failed to retrieve data from the database table: {source.DatabaseName}.{strTableName}.\r\nPlease close all external connections to the database and then try again.";

							RetryAction(
									() =>
									{
										using (DbDataAdapter dataAdapter = source.CreateDataAdapter(sql))
										{
											// A timeout of 0 means no time limit for the standard
											// ADO.NET commands, so large pages are not cut off.
											dataAdapter.SelectCommand.CommandTimeout = 0;

											// Present only for MySQL or SQLite tables whose key is
											// not a string.
											if (lastPrimaryKeyParameter != null)
											{
												IDbDataParameter parameter = dataAdapter.SelectCommand.CreateParameter();
												parameter.ParameterName = "@LastPrimaryKeyValue";
												parameter.Value = lastPrimaryKeyParameter;
												dataAdapter.SelectCommand.Parameters.Add(parameter);
											}

											try
											{
												switch (source.Provider.ToLower())
												{
													case "mssql":
													case "microsoft.data.sqlclient":
														// Every provider branch fills the same named table,
														// and Fill returns the number of rows added by this
														// call.
														nRowsAdded = dataAdapter.Fill(sourceDataSet, strTableName);
														break;
													case "sqloledb":
													case "microsoft.jet.oledb.4.0":
													case "sybase.aseoledbprovider":
														nRowsAdded = dataAdapter.Fill(sourceDataSet, strTableName);
														break;
													case "mysqlprov":
														nRowsAdded = dataAdapter.Fill(sourceDataSet, strTableName);
														break;
													case "sqlite":
														nRowsAdded = dataAdapter.Fill(sourceDataSet, strTableName);
														break;
													default:
														throw new OleDbHelperException("Unknown provider: " + source.Provider);
												}
											}
											catch (OutOfMemoryException ex)
											{
												// After a collection, the loop runs again. The page
												// size becomes the number of rows that did load. If
												// none loaded, the table is treated as out of
												// memory.
												GC.Collect();
												outOfMemoryExceptionThrown = true;
												LogInfo(ex.ToString());

												nRowsAdded = sourceDataSet.Tables[strTableName].Rows.Count;
												if (nRowsAdded == 0)
												{
													outOfMemory = true;
												}
											}
										}
									},
									this.NumberOfRetries,
									this.WaitRetriesInSeconds,
									"Failed to retrieve data from the database",
									retryDialogMessage);

							// Waits WaitRetriesInSeconds, then moves the table to the back of the
							// queue without committing anything.
							if (outOfMemory)
							{
								// Move the table to the end of the list and try again later.
								Thread.Sleep(this.WaitRetriesInSeconds * 1000);
								tableNames.Remove(strTableName);
								tableNames.Add(strTableName);
								removeTable = true;
								break;
							}

							LogInfo("Number of rows added: " + nRowsAdded);
							LogInfo("Updating and committing dataset to destination database");
							LogNumberOfOpenConnections(temp, "before UpdateAndCommitData");

							// The last row is taken at index nRowsAdded - 1, which assumes the
							// table held no rows before this page was filled. Leftover rows after
							// a commit are cleared before re-queuing.
							if (nRowsAdded > 0)
							{
								// if primaryKeyColumn is null, it's okay to leave
								// lastPrimaryKeyValueInDataTable null, because when the data
								// isn't sorted by a primary key, it is always retrieved
								// without the primary key criteria
								if (primaryKeyColumn != null)
								{
									// Save the primary key value of the last row, so when retrieving
									// additional rows from database, it can skip rows that have
									// already been retrieved.
									lastPrimaryKeyValue = sourceDataSet.Tables[strTableName].Rows[nRowsAdded - 1][primaryKeyColumn];
									lastPrimaryKeyValueInDataTable = lastPrimaryKeyValue.ToString();
								}
							}

							// Commits the page into the temporary database, using the empty schema
							// set to describe the target shape.
							UpdateAndCommitData(options.DatabaseUpdateAssembly, options.DatabaseUpdateClassName, source, temp, tempEmptyDataSet, sourceDataSet);
							LogNumberOfOpenConnections(temp, "after UpdateAndCommitData");

							// Rows still in the table after the commit are discarded, and the
							// table goes to the back of the queue. Such a pass does not shrink the
							// queue, so it counts toward the loop guard.
							if (sourceDataSet.Tables.Contains(strTableName) && sourceDataSet.Tables[strTableName].Rows.Count > 0)
							{
								LogInfo("Re-adding table: " + strTableName);

								// Only remove the rows because otherwise the escaped table name will
								// have to function escapedTableName = source.GetEscapedTableName(strTableName);
								// will have to be called again.
								sourceDataSet.Tables[strTableName].Rows.Clear();

								// Move the table to the end of the list and try again later.
								tableNames.Remove(strTableName);
								tableNames.Add(strTableName);
								removeTable = true;
								break;
							}
						}

						// The table leaves the queue only when its pages ran out without being
						// re-queued.
						if (removeTable == false)
						{
							LogInfo("Removing table: " + strTableName);
							tableNames.Remove(strTableName);
						}

						LogInfo("nRowsAdded=" + nRowsAdded + " nMaxRowsPerRead=" + options.MaxRowsPerRead);
					}

					// Once the queue is empty, any table that still holds rows has each value
					// written to the log, and the migration stops with an exception.
					bool foundNoRows = true;
					for (int i = 0; i < sourceDataSet.Tables.Count; i++)
					{
						DataTable dataTable = sourceDataSet.Tables[i];
						if (dataTable.Rows.Count > 0)
						{
							LogInfo(dataTable.TableName);
							foreach (DataRow dataRow in dataTable.Rows)
							{
								for (int j = 0; j < dataTable.Columns.Count; j++)
								{
									LogInfo((dataRow[j]).ToString());
								}
							}

							foundNoRows = false;
						}
					}

					if (!foundNoRows)
					{
						throw new OleDbHelperException("Could not update database.");
					}

					// Runs only when source data was migrated, and only after every table has been
					// committed.
					this.BeforeApplyConstraints(options.DatabaseUpdateAssembly, options.DatabaseUpdateClassName, temp);
				}
			}

			// Apply constraints must be done outside of sourceDataSet empty check
			// because all constraints to nonempty required tables will fail. If some
			// nonempty not required table contains an invalid foreign key value, this
			// line will fail.
			ApplyConstraints(temp, options.DatabaseConstraintsCreationScript);

			// Stored procedures and index scripts run on the temporary database, before the move
			// onto the destination.
			if (!string.IsNullOrEmpty(options.DatabaseStoredProcedureFiles))
			{
				List<string> storedProcedureFiles = new List<string>(options.DatabaseStoredProcedureFiles.Split(';'));
				temp.AddStoredProcedures(storedProcedureFiles);
			}

			if (!string.IsNullOrEmpty(options.DatabaseIndexFiles))
			{
				string[] indexFiles = options.DatabaseIndexFiles.Split(';');
				foreach (string indexFile in indexFiles)
				{
					if (indexFile.Length > 0)
					{
						LogAndDisplayMessage("Running index sql script files on destination database: " + indexFile);
						temp.RunSqlFile(indexFile, null, true);
					}
				}
			}

			// When the two share a connection, the work already happened in the destination and no
			// move is needed.
			if (!temp.IsSameConnection(destination))
			{
				LogAndDisplayMessage("Moving database...");
				temp.MoveDatabase(destination);
			}

			if (!string.IsNullOrEmpty(options.GrantPermission))
			{
				// Permissions are granted only when a permission is named, the destination uses
				// Windows authentication or SQLite, and file permissions were requested.
				if (destination.UsesWindowsAuthentication || destination.Provider.ToLower() == "sqlite")
				{
					if (options.GrantPermissionsOnDatabaseFiles)
					{
						LogAndDisplayMessage("Granting permissions on database...");
						destination.GrantPermission(
								options.GrantPermission, options.GrantPermissionUserDomain, options.GrantPermissionUserName);
					}
				}
			}

			// The provider comparison is exact, while names are compared ignoring case. For
			// example, "Sales" and "sales" on the same provider keep the source.
			if (source.Provider != destination.Provider || string.Compare(source.DatabaseName, destination.DatabaseName, StringComparison.OrdinalIgnoreCase) != 0)
			{
				LogAndDisplayMessage("Deleting source database...");
				source.DeleteDatabase();
			}

			LogAndDisplayMessage("Finalizing database...");
			// OnUpdated receives the destination helper, whereas the fast path in Migrate passes
			// the source.
			this.OnUpdated(options.DatabaseUpdateAssembly, options.DatabaseUpdateClassName, destination);
		}

		private void LogNumberOfOpenConnections(OleDbHelper databaseHelper, string moment)
		{
			// Uses the helper's own DetailedLogging setting, and masks the password in the logged
			// connection string.
			if (databaseHelper.DetailedLogging)
			{
				LogConnection($"{MaskConnectionStringPassword(databaseHelper.ConnectionString)} {moment} open connections: {databaseHelper.GetNumberOfOpenConnections()}");
			}
		}

		/// <summary>
		/// Takes a semicolon-separated list of script files and runs them in order on the temporary
		/// database. Empty entries, including the one after a trailing ';', are skipped.
		/// </summary>
		private void ApplyConstraints(OleDbHelper tempDatabaseDestination, string constraintsScript)
		{
			if (string.IsNullOrEmpty(constraintsScript))
			{
				return;
			}

			string[] constraintScripts = constraintsScript.Split(';');
			foreach (string constraintScript in constraintScripts)
			{
				if (string.IsNullOrEmpty(constraintScript))
				{
					continue;
				}

				LogAndDisplayMessage("Running constraints creation sql script on destination database: " + constraintScript);
				tempDatabaseDestination.RunSqlFile(constraintScript, null, true);
			}
		}

		private static string MaskSecret(string secret)
		{
			// Null or empty is returned unchanged so the caller's empty check still drops it. Any
			// other secret becomes a fixed mask that hides its length.
			return string.IsNullOrEmpty(secret) ? secret : "********";
		}

		/// <summary>
		/// Only the value of a password or pwd key is masked, with the key trimmed and compared
		/// case-insensitively. The key keeps its spelling, so "Server=x;Pwd=abc" becomes
		/// "Server=x;Pwd=********". All other settings are rejoined unchanged.
		/// </summary>
		private static string MaskConnectionStringPassword(string connectionString)
		{
			if (string.IsNullOrEmpty(connectionString))
			{
				return connectionString;
			}

			string[] settings = connectionString.Split(';');
			for (int i = 0; i < settings.Length; i++)
			{
				int separatorIndex = settings[i].IndexOf('=');
				string key = separatorIndex < 0 ? settings[i] : settings[i].Substring(0, separatorIndex);
				switch (key.Trim().ToLower())
				{
					case "password":
					case "pwd":
						settings[i] = key + "=********";
						break;
				}
			}

			return string.Join(";", settings);
		}
	}
}
