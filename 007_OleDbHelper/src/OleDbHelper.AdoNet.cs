/*
 * Creates provider-specific ADO.NET objects (connections, commands, data adapters, parameters) by
 * switching on the lowercased Provider string. It reads database schema metadata into DataTables,
 * writes connection strings into the executable's .config file, and passes server info messages
 * and log text to logger. SQL Server and the OLE DB providers, MySQL and SQLite each get their own
 * concrete types. Every factory and schema method reads the same shared instance state: Provider,
 * the connection-string properties, the persistent connection and logger. Objects handed back by
 * one method must match Provider when given to another, because each method casts them to that
 * provider's concrete class.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

using Microsoft.Extensions.Logging;

using MySql.Data.MySqlClient;

namespace OleDbHelper
{
    public partial class OleDbHelper : MarshalByRefObject
    {
        /// <summary>
        /// Prepares configuration file (App.config) with connectionStrings,
        /// and writes entityFramework related entityConnectionStringSettingName connectionString to App.config
        /// </summary>
        /// <param name="providerName">Value such as "Microsoft.Data.SqlClient"</param>
        public string PrepareEntityFramework(string providerName, string connectionString, string entityFrameworkProviderConnectionString, string relativeModelPath, string entityConnectionStringSettingName, string dataModelFileName)
        {
            Configuration configuration;

            // GetAssemblyLocation also reports whether the process had no entry assembly, and that
            // flag picks which way the configuration file is opened first.
            bool unitTesting;
            string assemblyLocation = GetAssemblyLocation(out unitTesting);
            // The first attempt opens the configuration in the mode the flag suggests. A
            // ConfigurationErrorsException triggers one retry in the opposite mode; a failure on
            // that retry reaches the caller.
            try {
                configuration = OpenConfiguration(assemblyLocation, unitTesting);
            } catch (ConfigurationErrorsException) {
                configuration = OpenConfiguration(assemblyLocation, !unitTesting);
            }

            // Logs the physical path of the .config file that Save will write, so the edited file
            // can be found afterwards.
            logger?.LogInformation(configuration.FilePath);
            ConnectionStringsSection connectionStringsSection = configuration.ConnectionStrings;
            // Removing before adding replaces any existing entry of that name, so the section
            // keeps a single "Connection String" entry holding the raw connectionString and
            // providerName.
            connectionStringsSection.ConnectionStrings.Remove("Connection String");
            connectionStringsSection.ConnectionStrings.Add(new ConnectionStringSettings("Connection String", connectionString, providerName));

            // The entity connection string is assembled from the provider, the Entity Framework
            // provider connection string, the assembly directory, the relative model path and the
            // model file name. It is logged, stored and also returned to the caller.
            string strEntityConnectionString = BuildEntityFrameworkConnectionString(
                providerName,
                entityFrameworkProviderConnectionString,
                assemblyLocation,
                relativeModelPath,
                dataModelFileName);
            logger?.LogInformation(strEntityConnectionString);

            // The entry is registered under the caller's setting name with the provider invariant
            // name "System.Data.EntityClient". Removing it first replaces any stale entry of the
            // same name.
            ConnectionStringSettings entityConnectionStringSettings = new ConnectionStringSettings(
                entityConnectionStringSettingName,
                strEntityConnectionString,
                "System.Data.EntityClient");
            connectionStringsSection.ConnectionStrings.Remove(entityConnectionStringSettingName);
            connectionStringsSection.ConnectionStrings.Add(entityConnectionStringSettings);
            logger?.LogInformation(entityConnectionStringSettings.ToString());

            // Save writes both edited entries to disk. RefreshSection makes ConfigurationManager
            // reread the section, so later ConfigurationManager.ConnectionStrings lookups in this
            // process see the new values and not a cached copy.
            configuration.Save();
            ConfigurationManager.RefreshSection(connectionStringsSection.SectionInformation.Name);
            return strEntityConnectionString;
        }
        /// <summary>
        /// Shortest overload: it uses EmbeddedResourcePath as the model path and chains through the
        /// three-argument overload, which fills in the provider and connection strings from
        /// instance properties.
        /// </summary>
        public string PrepareEntityFramework(string entityConnectionStringSettingName, string dataModelFileName)
        {
            return PrepareEntityFramework(EmbeddedResourcePath, entityConnectionStringSettingName, dataModelFileName);
        }
        /// <summary>
        /// Supplies ProviderName, ConnectionString and EntityFrameworkProviderConnectionString from
        /// the instance, so the caller only picks the model location and the setting name.
        /// </summary>
        public string PrepareEntityFramework(string relativeModelPath, string entityConnectionStringSettingName, string dataModelFileName)
        {
            return PrepareEntityFramework(ProviderName, ConnectionString, EntityFrameworkProviderConnectionString, relativeModelPath, entityConnectionStringSettingName, dataModelFileName);
        }

        /// <summary>
        /// Writes connectionString to App.config
        /// </summary>
        public void ConfigureConnectionString(string connectionStringSettingName)
        {
            // Uses the same open-with-fallback sequence as PrepareEntityFramework: try the mode
            // given by the flag, then the opposite mode on ConfigurationErrorsException.
            bool unitTesting;
            string assemblyLocation = GetAssemblyLocation(out unitTesting);
            Configuration configuration;
            try {
                configuration = OpenConfiguration(assemblyLocation, unitTesting);
            } catch (ConfigurationErrorsException) {
                configuration = OpenConfiguration(assemblyLocation, !unitTesting);
            }
            ConnectionStringsSection connectionStringsSection = configuration.ConnectionStrings;
            connectionStringsSection.ConnectionStrings.Remove(connectionStringSettingName);
            // Stores ProviderLessConnectionString together with ProviderName under the caller's
            // name, replacing any earlier entry that had that name.
            connectionStringsSection.ConnectionStrings.Add(new ConnectionStringSettings(connectionStringSettingName, ProviderLessConnectionString, ProviderName));
            configuration.Save();
            // Refreshes by the literal section name "connectionStrings" so that later
            // ConfigurationManager reads in this process pick up the saved value.
            ConfigurationManager.RefreshSection("connectionStrings");
        }

        /// <summary>
        /// Returns the directory that holds the entry assembly. Assembly.GetEntryAssembly returns
        /// null in some hosts, such as when called from unmanaged code. In that case the executing
        /// assembly's directory is used and unitTesting is set to true. For an entry assembly at
        /// X\tool.exe the result is X and the flag stays false.
        /// </summary>
        private static string GetAssemblyLocation(out bool unitTesting)
        {
            unitTesting = false;
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly == null)
            {
                unitTesting = true;
                entryAssembly = Assembly.GetExecutingAssembly();
            }

            return Path.GetDirectoryName(entryAssembly.Location);
        }


        /// <summary>
        /// Opens Configuration file.
        /// </summary>
        private static System.Configuration.Configuration OpenConfiguration(string assemblyLocation, bool unitTesting = false)
        {
            // When the flag is true, the configuration of the running process is opened with
            // ConfigurationUserLevel.None. Otherwise the assembly directory is passed to
            // OpenExeConfiguration as its exe path.
            return unitTesting ? ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None) : ConfigurationManager.OpenExeConfiguration(assemblyLocation);
        }

        /// <summary>
        /// The provider mapping below is shared by every factory method in this class. "mssql" and
        /// "microsoft.data.sqlclient" map to SqlClient; "sqloledb", "microsoft.jet.oledb.4.0" and
        /// "sybase.aseoledbprovider" map to OleDb; "mysqlprov" maps to MySql; "sqlite" maps to
        /// SQLite. The match ignores case through ToLower, Provider must not be null, and any other
        /// value throws OleDbHelperException.
        /// </summary>
        public IDbCommand CreateCommand()
        {
            IDbCommand command;

            switch (Provider.ToLower())
            {
                case "mssql":
                case "microsoft.data.sqlclient":
                    command = new SqlCommand();
                    break;

                case "sqloledb":
                case "microsoft.jet.oledb.4.0":
                case "sybase.aseoledbprovider":
                    command = new OleDbCommand();
                    break;

                case "mysqlprov":
                    command = new MySqlCommand();
                    break;
                case "sqlite":
                    command = new SQLiteCommand();
                    break;
                default:
                    throw new OleDbHelperException("Unknown provider: " + Provider);
            }

            try
            {
                // In ADO.NET a CommandTimeout of 0 means the command waits without a time limit,
                // so long-running statements are not cut off.
                command.CommandTimeout = 0;
            }
            catch
            {
                // If the timeout setter throws, the new command is disposed so it is not leaked.
                // The bare throw then rethrows the original exception with its stack intact.
                command.Dispose();
                throw;
            }

            return command;
        }

        /// <summary>
        /// Same as the parameterless overload, but sql becomes the CommandText. No connection is
        /// attached, so the caller must set Connection before executing.
        /// </summary>
        public IDbCommand CreateCommand(string sql)
        {
            IDbCommand command;

            switch (Provider.ToLower())
            {
                case "mssql":
                case "microsoft.data.sqlclient":
                    command = new SqlCommand(sql);
                    break;

                case "sqloledb":
                case "microsoft.jet.oledb.4.0":
                case "sybase.aseoledbprovider":
                    command = new OleDbCommand(sql);
                    break;
                case "mysqlprov":
                    command = new MySqlCommand(sql);
                    break;
                case "sqlite":
                    command = new SQLiteCommand(sql);
                    break;
                default:
                    throw new OleDbHelperException("Unknown provider: " + Provider);
            }

            try
            {
                command.CommandTimeout = 0;
            }
            catch
            {
                command.Dispose();
                throw;
            }

            return command;
        }

        /// <summary>
        /// The connection is cast to the provider's concrete class. A connection object from a
        /// different provider than Provider makes the cast throw InvalidCastException.
        /// </summary>
        public IDbCommand CreateCommand(string sql, IDbConnection connection)
        {
            IDbCommand command;

            switch (Provider.ToLower())
            {
                case "mssql":
                case "microsoft.data.sqlclient":
                    command = new SqlCommand(sql, (SqlConnection) connection);
                    break;

                case "sqloledb":
                case "microsoft.jet.oledb.4.0":
                case "sybase.aseoledbprovider":
                    command = new OleDbCommand(sql, (OleDbConnection) connection);
                    break;

                case "mysqlprov":
                    command = new MySqlCommand(sql, (MySqlConnection) connection);
                    break;
                case "sqlite":
                    command = new SQLiteCommand(sql, (SQLiteConnection)connection);
                    break;
                default:
                    throw new OleDbHelperException("Unknown provider: " + Provider);
            }

            try
            {
                command.CommandTimeout = 0;
            }
            catch
            {
                command.Dispose();
                throw;
            }

            return command;
        }

        /// <summary>
        /// Always builds a new connection from MasterOleDbConnectionString, even when a persistent
        /// connection exists.
        /// </summary>
        public IDbConnection CreateMasterConnection()
        {
            return CreateConnectionInternal(Provider, MasterOleDbConnectionString);
        }

        /// <summary>
        /// Uses ProviderLessConnectionString, and so is subject to the persistent-connection
        /// shortcut in the overload it calls.
        /// </summary>
        public IDbConnection CreateConnection()
        {
            return CreateConnection(ProviderLessConnectionString);
        }

        /// <summary>
        /// provider defaults to Provider when null. When HasPersistentConnection is true, both
        /// arguments are ignored and the same PersistentConnection object is returned to every
        /// caller, so closing or disposing it affects all of them.
        /// </summary>
        public IDbConnection CreateConnection(string connectionString, string provider = null)
        {
            if (provider == null)
            {
                provider = Provider;
            }

            return HasPersistentConnection ? PersistentConnection : CreateConnectionInternal(provider, connectionString);
        }

        /// <summary>
        /// The adapter is bound to the caller's connection. The cast requires a connection object
        /// matching Provider.
        /// </summary>
        public DbDataAdapter CreateDataAdapter(string sql, IDbConnection connection)
        {
            DbDataAdapter dataAdapter;

            switch (Provider.ToLower())
            {
                case "mssql":
                case "microsoft.data.sqlclient":
                    dataAdapter = new SqlDataAdapter(sql, (SqlConnection)connection);
                    break;

                case "sqloledb":
                case "microsoft.jet.oledb.4.0":
                case "sybase.aseoledbprovider":
                    dataAdapter = new OleDbDataAdapter(sql, (OleDbConnection)connection);
                    break;

                case "mysqlprov":
                    dataAdapter = new MySqlDataAdapter(sql, (MySqlConnection)connection);
                    break;
                case "sqlite":
                    dataAdapter = new SQLiteDataAdapter(sql, (SQLiteConnection)connection);
                    break;
                default:
                    throw new OleDbHelperException("Unknown provider: " + Provider);
            }

            try
            {
                // The adapter constructor creates SelectCommand from sql, so the unlimited timeout
                // can be set on it. If that setter throws, the adapter is disposed and the
                // exception rethrown.
                dataAdapter.SelectCommand.CommandTimeout = 0;
            }
            catch
            {
                dataAdapter.Dispose();
                throw;
            }

            return dataAdapter;
        }

        /// <summary>
        /// This overload hands the connection string to the adapter, which builds its own
        /// connection from it. The adapter opens and closes that connection itself during Fill.
        /// </summary>
        public DbDataAdapter CreateDataAdapter(string sql, string connectionString)
        {
            DbDataAdapter dataAdapter;

            switch (Provider.ToLower())
            {
                case "mssql":
                case "microsoft.data.sqlclient":
                    dataAdapter = new SqlDataAdapter(sql, connectionString);
                    break;

                case "sqloledb":
                case "microsoft.jet.oledb.4.0":
                case "sybase.aseoledbprovider":
                    dataAdapter = new OleDbDataAdapter(sql, connectionString);
                    break;

                case "mysqlprov":
                    dataAdapter = new MySqlDataAdapter(sql, connectionString);
                    break;
                case "sqlite":
                    dataAdapter = new SQLiteDataAdapter(sql, connectionString);
                    break;
                default:
                    throw new OleDbHelperException("Unknown provider: " + Provider);
            }

            try
            {
                dataAdapter.SelectCommand.CommandTimeout = 0;
            }
            catch
            {
                dataAdapter.Dispose();
                throw;
            }

            return dataAdapter;
        }

        /// <summary>
        /// type is unboxed to the provider's own type enum: SqlDbType for SQL Server, OleDbType for
        /// the OLE DB providers, MySqlDbType for MySQL, and the general DbType for SQLite. For
        /// example, SQLite expects DbType.Int32 and SQL Server expects SqlDbType.Int.
        /// </summary>
        public IDataParameter CreateParameter(string name, object type)
        {
            IDataParameter parameter;

            switch (Provider.ToLower())
            {
                case "mssql":
                case "microsoft.data.sqlclient":
                    parameter = new SqlParameter(name, (SqlDbType)type);
                    break;

                case "sqloledb":
                case "microsoft.jet.oledb.4.0":
                case "sybase.aseoledbprovider":
                    parameter = new OleDbParameter(name, (OleDbType)type);
                    break;

                case "mysqlprov":
                    parameter = new MySqlParameter(name, (MySqlDbType)type);
                    break;
                case "sqlite":
                    parameter = new SQLiteParameter(name, (DbType)type);
                    break;
                default:
                    throw new OleDbHelperException("Unknown provider: " + Provider);
            }

            return parameter;
        }

        /// <summary>
        /// Subscribes this object's logging handler to the connection's InfoMessage event. Each
        /// call adds another subscription, so hooking the same connection twice logs every message
        /// twice. SQLite subscribes nothing, and its case label sits after default without changing
        /// the matching, because C# switch selects by label, not by order.
        /// </summary>
        public void HookInfoMessageEvent(IDbConnection conn)
        {
            switch (Provider.ToLower())
            {
                case "mssql":
                case "microsoft.data.sqlclient":
                    ((SqlConnection) conn).InfoMessage += OnInfoMessageSqlDb;
                    break;

                case "sqloledb":
                case "microsoft.jet.oledb.4.0":
                case "sybase.aseoledbprovider":
                    ((OleDbConnection) conn).InfoMessage += OnInfoMessageOleDb;
                    break;

                case "mysqlprov":
                    ((MySqlConnection) conn).InfoMessage += OnInfoMessageMySql;
                    break;

                default:
                    throw new OleDbHelperException("Unknown provider: " + Provider);
                case "sqlite":
                    break;
            }
        }

        /// <summary>
        /// Gives the schema name this helper pairs with table names: "dbo" for SQL Server and every
        /// OLE DB provider, "mysql" for MySQL, and "sqlite_master" for SQLite. Unknown providers
        /// throw.
        /// </summary>
        public string GetTableSchemaName()
        {
            string schemaName;

            switch (Provider.ToLower())
            {
                case "mssql":
                case "microsoft.data.sqlclient":
                case "sqloledb":
                case "microsoft.jet.oledb.4.0":
                case "sybase.aseoledbprovider":
                    schemaName = "dbo";
                    break;

                case "mysqlprov":
                    schemaName = "mysql";
                    break;
                case "sqlite":
                    schemaName = "sqlite_master";
                    break;
                default:
                    throw new OleDbHelperException("Unknown provider: " + Provider);
            }

            return schemaName;
        }

        /// <summary>
        /// Returns metadata for one schemaType ("columns", "primary_keys", "procedures",
        /// "functions", "indexes", "constraints" or "triggers"), chosen first by provider and then
        /// by type. Column names in the result differ between providers. The SQLite procedure,
        /// function and constraint branches return null, and unsupported types throw.
        /// </summary>
        public DataTable GetSchemaTable(IDbConnection conn, string databaseName,
            string tableSchemaName, string schemaType, string tableName)
        {
            DataTable schemaTable = null;
            bool closeConn = false;

            try
            {
                // OpenConnection's result records whether the connection was opened here. The
                // finally block closes it only then, so a connection the caller had already opened
                // stays open.
                closeConn = OpenConnection(conn);

                Guid schemaTypeGuid;
                object[] restrictions;

                switch (Provider.ToLower())
                {
                    case "mssql":
                    case "microsoft.data.sqlclient":

                        string[] objectTypes;

                        switch (schemaType)
                        {
                            case "columns":
                                using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(
                                   "SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @tableName",
                                    (SqlConnection) conn))
                                {
                                    sqlDataAdapter.SelectCommand.CommandTimeout = 0;
                                    // A null tableName is sent as an empty string, so the query
                                    // compares TABLE_NAME against ''.
                                    sqlDataAdapter.SelectCommand.Parameters.AddWithValue("@tableName", tableName ?? string.Empty);
                                    schemaTable = new DataTable();
                                    sqlDataAdapter.Fill(schemaTable);

                                }
                                break;

                            case "primary_keys":
                                // Primary keys come from the sp_pkeys stored procedure, with
                                // tableName passed as its @table_name argument unchanged.
                                using (SqlCommand sqlCommand = new SqlCommand("sp_pkeys", (SqlConnection) conn))
                                {
                                    sqlCommand.CommandType = CommandType.StoredProcedure;
                                    SqlParameter prm = new SqlParameter("@table_name", tableName);
                                    sqlCommand.Parameters.Add(prm);

                                    using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
                                    {
                                        sqlDataAdapter.SelectCommand.CommandTimeout = 0;
                                        schemaTable = new DataTable();
                                        sqlDataAdapter.Fill(schemaTable);
                                    }
                                }

                                break;

                            case "procedures":
                                // Procedures are the sys.objects rows whose type_desc is
                                // SQL_STORED_PROCEDURE, returned with TableName and ROUTINE_NAME
                                // columns.
                                schemaTable = GetRoutines(conn, new[] {"SQL_STORED_PROCEDURE"});

                                break;

                            case "functions":
                                // Every function kind listed here is merged into one result, so
                                // scalar, table-valued, inline, aggregate and CLR functions all
                                // appear together.
                                objectTypes = new[]
                                {
                                    "AGGREGATE_FUNCTION",
                                    "CLR_SCALAR_FUNCTION",
                                    "CLR_TABLE_VALUED_FUNCTION",
                                    "SQL_INLINE_TABLE_VALUED_FUNCTION",
                                    "SQL_SCALAR_FUNCTION",
                                    "SQL_TABLE_VALUED_FUNCTION"
                                };
                                schemaTable = GetRoutines(conn, objectTypes);

                                break;

                            case "indexes":
                                // The query skips index_id 0 (heap entries), objects flagged
                                // IsMsShipped, primary-key indexes, and indexes on
                                // dbo.sysdiagrams. It returns TableName, IndexName and the key,
                                // unique and type columns.
                                using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(
                                    "SELECT OBJECT_NAME(si.object_id) as TableName, si.name as IndexName, is_primary_key, is_unique, si.type_desc FROM sys.indexes as si LEFT JOIN sys.objects as so on so.object_id=si.object_id WHERE index_id>0 and OBJECTPROPERTY(si.object_id,'IsMsShipped')=0 and is_primary_key=0 and not (schema_name(schema_id)='dbo' and OBJECT_NAME(si.object_id)='sysdiagrams')",
                                    (SqlConnection) conn))
                                {
                                    sqlDataAdapter.SelectCommand.CommandTimeout = 0;
                                    schemaTable = new DataTable();
                                    sqlDataAdapter.Fill(schemaTable);
                                }

                                break;

                            case "constraints":
                                objectTypes = new[]
                                {
                                    "DEFAULT_CONSTRAINT",
                                    "FOREIGN_KEY_CONSTRAINT",
                                    "PRIMARY_KEY_CONSTRAINT",
                                    "UNIQUE_CONSTRAINT",
                                    "CHECK_CONSTRAINT"
                                };
                                // Constraints reuse the routine query with the name column aliased
                                // as ConstraintName, so rows carry TableName and ConstraintName.
                                schemaTable = GetRoutines(conn, objectTypes, "ConstraintName");

                                break;

                            case "triggers":
                                // Trigger names are returned as table.trigger in a trigger_name
                                // column, built from sysobjects rows of type 'TR'.
                                using (SqlDataAdapter sqlDataAdapter =
                                    new SqlDataAdapter(
                                        @"SELECT OBJECT_NAME(parent_obj) + '.' + sysobjects.name AS trigger_name
                                                FROM sysobjects
                                                WHERE sysobjects.type = 'TR'",
                                        (SqlConnection) conn))
                                {
                                    sqlDataAdapter.SelectCommand.CommandTimeout = 0;
                                    schemaTable = new DataTable();
                                    sqlDataAdapter.Fill(schemaTable);
                                }

                                break;

                            default:
                                // An unsupported schema type for SQL Server throws
                                // NotImplementedException carrying the requested type.
                                throw new NotImplementedException(schemaType);
                        }

                        break;

                    case "sqloledb":
                    case "microsoft.jet.oledb.4.0":
                    case "sybase.aseoledbprovider":
                        // The OLE DB providers support only three schema types. Restrictions
                        // follow the OLE DB order of catalog, schema and name, and a null slot
                        // leaves that part unrestricted. For procedures, the third slot restricts
                        // the procedure name.
                        switch (schemaType)
                        {
                            case "procedures":
                                schemaTypeGuid = OleDbSchemaGuid.Procedures;
                                restrictions = new object[] {databaseName, tableSchemaName, tableName, null};
                                break;

                            case "columns":
                                schemaTypeGuid = OleDbSchemaGuid.Columns;
                                restrictions = new object[] {databaseName, tableSchemaName, tableName, null};
                                break;

                            case "primary_keys":
                                schemaTypeGuid = OleDbSchemaGuid.Primary_Keys;
                                restrictions = new object[] {databaseName, tableSchemaName, tableName};
                                break;

                            default:
                                // Other schema types on OLE DB throw OleDbHelperException, not
                                // NotImplementedException as the other providers do.
                                throw new OleDbHelperException("Unknown schema type: " + schemaType);
                        }

                        // One GetOleDbSchemaTable call serves all three OLE DB cases, using the
                        // GUID and restrictions chosen above.
                        schemaTable = ((OleDbConnection) conn)
                            .GetOleDbSchemaTable(schemaTypeGuid, restrictions);

                        break;

                    case "mysqlprov":
                        switch (schemaType)
                        {
                            case "columns":
                                // MySQL columns are filtered by the DatabaseName property, not the
                                // databaseName argument, and by tableName, with nulls sent as
                                // empty strings.
                                using (MySqlDataAdapter mySqlDataAdapter =
                                    new MySqlDataAdapter(
                                        "SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@schemaName AND TABLE_NAME = @tableName",
                                        (MySqlConnection) conn))
                                {
                                    mySqlDataAdapter.SelectCommand.CommandTimeout = 0;
                                    mySqlDataAdapter.SelectCommand.Parameters.AddWithValue("@schemaName", DatabaseName ?? string.Empty);
                                    mySqlDataAdapter.SelectCommand.Parameters.AddWithValue("@tableName", tableName ?? string.Empty);
                                    schemaTable = new DataTable();
                                    mySqlDataAdapter.Fill(schemaTable);
                                }

                                break;

                            case "primary_keys":
                                // Returns one row per primary-key column, read from statistics
                                // rows whose index is named 'PRIMARY' within DatabaseName.
                                using (MySqlDataAdapter mySqlDataAdapter = new MySqlDataAdapter(
                                    "select INDEX_SCHEMA, TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME from information_schema.statistics WHERE INDEX_SCHEMA=@schemaName and INDEX_NAME='PRIMARY' and TABLE_NAME=@tableName",
                                    (MySqlConnection) conn))
                                {
                                    mySqlDataAdapter.SelectCommand.CommandTimeout = 0;
                                    mySqlDataAdapter.SelectCommand.Parameters.AddWithValue("@schemaName", DatabaseName ?? string.Empty);
                                    mySqlDataAdapter.SelectCommand.Parameters.AddWithValue("@tableName", tableName ?? string.Empty);
                                    schemaTable = new DataTable();
                                    mySqlDataAdapter.Fill(schemaTable);
                                }
                                break;

                            case "procedures":
                            case "functions":
                                // Procedures and functions share one query. Only the ROUTINE_TYPE
                                // value differs: "PROCEDURE" for procedures, "FUNCTION" otherwise.
                                using (MySqlDataAdapter mySqlDataAdapter = new MySqlDataAdapter(
                                    "SELECT ROUTINE_NAME FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_SCHEMA=@schemaName AND ROUTINE_TYPE=@routineType",
                                    (MySqlConnection) conn))
                                {
                                    mySqlDataAdapter.SelectCommand.CommandTimeout = 0;
                                    mySqlDataAdapter.SelectCommand.Parameters.AddWithValue("@schemaName", DatabaseName ?? string.Empty);
                                    mySqlDataAdapter.SelectCommand.Parameters.AddWithValue("@routineType", schemaType == "procedures" ? "PROCEDURE" : "FUNCTION");
                                    schemaTable = new DataTable();
                                    mySqlDataAdapter.Fill(schemaTable);
                                }

                                break;

                            case "indexes":
                                // Collects the distinct non-primary index names per table in
                                // DatabaseName. The rows that follow remove those whose name
                                // matches a foreign-key constraint.
                                using (
                                    MySqlDataAdapter mySqlDataAdapter =
                                        new MySqlDataAdapter(
                                            "select DISTINCT INDEX_NAME as IndexName, TABLE_NAME as TableName from information_schema.statistics WHERE INDEX_SCHEMA=@schemaName and INDEX_NAME!='PRIMARY'",
                                            (MySqlConnection) conn))
                                {
                                    mySqlDataAdapter.SelectCommand.CommandTimeout = 0;
                                    mySqlDataAdapter.SelectCommand.Parameters.AddWithValue("@schemaName", DatabaseName ?? string.Empty);
                                    schemaTable = new DataTable();
                                    mySqlDataAdapter.Fill(schemaTable);
                                }
                                using (DataTable foreignKeys = new DataTable())
                                {
                                    using (
                                        MySqlDataAdapter mySqlDataAdapter =
                                            new MySqlDataAdapter(
                                                "select CONSTRAINT_NAME from information_schema.table_constraints WHERE TABLE_SCHEMA=@schemaName and CONSTRAINT_TYPE='FOREIGN KEY'",
                                                (MySqlConnection) conn))
                                    {
                                        mySqlDataAdapter.SelectCommand.CommandTimeout = 0;
                                        mySqlDataAdapter.SelectCommand.Parameters.AddWithValue("@schemaName", DatabaseName ?? string.Empty);
                                        mySqlDataAdapter.Fill(foreignKeys);
                                    }

                                    // For each foreign-key name, at most one matching index row is
                                    // removed. The break after Remove is also required because
                                    // changing Rows while enumerating it would invalidate the
                                    // foreach. Example: indexes idx_a and fk_b with foreign key
                                    // fk_b leave only idx_a.
                                    foreach (DataRow foreignKeyRow in foreignKeys.Rows)
                                    {
                                        foreach (DataRow row in schemaTable.Rows)
                                        {
                                            if (row["IndexName"].ToString() ==
                                                foreignKeyRow["CONSTRAINT_NAME"].ToString())
                                            {
                                                schemaTable.Rows.Remove(row);
                                                break;
                                            }
                                        }
                                    }
                                }

                                break;
                            // Lists every constraint in DatabaseName except those named 'PRIMARY',
                            // with TableName and ConstraintName columns.
                            case "constraints":
                                using (
                                    MySqlDataAdapter mySqlDataAdapter =
                                        new MySqlDataAdapter(
                                            "select TABLE_NAME as TableName, CONSTRAINT_NAME as ConstraintName from information_schema.table_constraints WHERE TABLE_SCHEMA=@schemaName AND CONSTRAINT_NAME!='PRIMARY'",
                                            (MySqlConnection) conn))
                                {
                                    mySqlDataAdapter.SelectCommand.CommandTimeout = 0;
                                    mySqlDataAdapter.SelectCommand.Parameters.AddWithValue("@schemaName", DatabaseName ?? string.Empty);
                                    schemaTable = new DataTable();
                                    mySqlDataAdapter.Fill(schemaTable);
                                }

                                break;

                            case "triggers":
                                // This MySQL branch filters on the databaseName argument, whereas
                                // the other MySQL branches use the DatabaseName property.
                                using (MySqlDataAdapter mySqlDataAdapter = new MySqlDataAdapter(
                                    "select TRIGGER_SCHEMA, TRIGGER_NAME from information_schema.triggers where TRIGGER_SCHEMA=@schemaName",
                                    (MySqlConnection) conn))
                                {
                                    mySqlDataAdapter.SelectCommand.CommandTimeout = 0;
                                    mySqlDataAdapter.SelectCommand.Parameters.AddWithValue("@schemaName", databaseName ?? string.Empty);
                                    schemaTable = new DataTable();
                                    mySqlDataAdapter.Fill(schemaTable);
                                }

                                break;
                            default:
                                throw new NotImplementedException(schemaType);
                        }

                        break;

                    case "sqlite":
                        switch (schemaType)
                        {
                            // These SQLite types set nothing, so schemaTable stays null and the
                            // caller receives null.
                            case "procedures":
                                break;

                            case "functions":
                                break;
                            case "constraints":
                                break;

                            case "columns":
                                // SQLite's GetSchema restrictions are positional. Only the third
                                // slot, the table name, is set; the others are null so they do not
                                // filter.
                                schemaTable = ((SQLiteConnection)conn).GetSchema("COLUMNS", new string[]{ null, null, tableName, null});
                                break;

                            case "primary_keys":
                                using (SQLiteDataAdapter sqlDataAdapter = new SQLiteDataAdapter(
                                    "PRAGMA table_info('" + (tableName ?? string.Empty).Replace("'", "''") + "')",
                                    (SQLiteConnection) conn))
                                {
                                    sqlDataAdapter.SelectCommand.CommandTimeout = 0;
                                    schemaTable = new DataTable();
                                    sqlDataAdapter.Fill(schemaTable);

                                    List<DataRow> rowsToRemove = new List<DataRow>();
                                    foreach (DataRow row in schemaTable.Rows)
                                    {
                                        if (row["pk"].ToString() =="0")
                                        {
                                            rowsToRemove.Add(row);
                                        }
                                    }
                                    foreach (DataRow dr in rowsToRemove)
                                    {
                                        schemaTable.Rows.Remove(dr);
                                    }

                                    // Renaming "name" to COLUMN_NAME gives the result the same
                                    // key-column name that the other providers' primary-key
                                    // results use.
                                    schemaTable.Columns["name"].ColumnName = "COLUMN_NAME";
                                }
                                break;

                            case "indexes":
                                using (
                                    SQLiteDataAdapter sqlDataAdapter =
                                        new SQLiteDataAdapter(
                                            @"SELECT tbl_name as TableName, name as IndexName FROM sqlite_master where type='index' and name not like '%autoindex%'",
                                            (SQLiteConnection) conn))
                                {
                                    sqlDataAdapter.SelectCommand.CommandTimeout = 0;
                                    schemaTable = new DataTable();
                                    sqlDataAdapter.Fill(schemaTable);
                                }
                                break;

                            case "triggers":
                                using (
                                    SQLiteDataAdapter sqlDataAdapter =
                                        new SQLiteDataAdapter(
                                            "SELECT tbl_name || '.' || name as TRIGGER_NAME FROM sqlite_master where type='trigger'",
                                            (SQLiteConnection) conn))
                                {
                                    sqlDataAdapter.SelectCommand.CommandTimeout = 0;
                                    schemaTable = new DataTable();
                                    sqlDataAdapter.Fill(schemaTable);
                                }

                                break;

                            default:
                                throw new NotImplementedException(schemaType);
                        }

                        break;

                    default:
                        throw new OleDbHelperException("Unknown provider: " + Provider);
                }

                // Returning from inside try still runs the finally block, so a connection opened
                // here is closed after the result is produced.
                return schemaTable;
            }
            catch
            {
                // On any failure, a table already created is disposed before the original
                // exception is rethrown.
                if (schemaTable != null)
                {
                    schemaTable.Dispose();
                }
                throw;
            }
            finally
            {
                if (closeConn)
                {
                    CloseConnection(conn);
                }
            }
        }


        /// <summary>
        /// Logs the message summary as information when it carries no errors and as an error
        /// otherwise. Each individual error is then logged, with numbers 0 and 15457 at information
        /// level and every other number at error level.
        /// </summary>
        private void OnInfoMessageSqlDb(object sender, SqlInfoMessageEventArgs e)
        {
            string strError = "SqlError Message: " + e.Message + Environment.NewLine +
                              "SqlError Source: " + e.Source + Environment.NewLine;
            if (e.Errors.Count==0)
            {
                logger?.LogInformation(strError);
            }
            else
            {
                logger?.LogError(strError);
            }
            foreach (SqlError error in e.Errors)
            {
                strError = "SqlError NativeError: " + error.Number.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                              "SqlError Message: " + error.Message + Environment.NewLine +
                              "SqlError Source: " + error.Source + Environment.NewLine +
                              "SqlError SQLState: " + (error.State);
                if (error.Number != 0 && error.Number != 15457)
                {
                    logger?.LogError(strError);
                }
                else
                {
                    logger?.LogInformation(strError);
                }
            }
        }

        /// <summary>
        /// OLE DB messages, and each error inside them, are logged only at information level,
        /// whatever their codes.
        /// </summary>
        private void OnInfoMessageOleDb(object sender, OleDbInfoMessageEventArgs e)
        {
            logger?.LogInformation("OleDbError ErrorCode: " + e.ErrorCode.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                              "OleDbError Message: " + e.Message + Environment.NewLine +
                              "OleDbError Source: " + e.Source + Environment.NewLine);

            foreach (OleDbError error in e.Errors)
            {
                logger?.LogInformation("OleDbError NativeError: " + error.NativeError.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                              "OleDbError Message: " + error.Message + Environment.NewLine +
                              "OleDbError Source: " + error.Source + Environment.NewLine +
                              "OleDbError SQLState: " + (error.SQLState));
            }
        }

        /// <summary>
        /// MySQL sends only the per-error entries from its errors field. Each is logged at
        /// information level with its level, message and code.
        /// </summary>
        private void OnInfoMessageMySql(object sender, MySqlInfoMessageEventArgs e)
        {
            foreach (MySqlError error in e.errors)
            {
                logger?.LogInformation("MySqlError Level: " + error.Level.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                              "MySqlError Message: " + error.Message + Environment.NewLine +
                              "MySqlError Code: " + error.Code.ToString());
            }
        }

        /// <summary>
        /// Unlike the public factories, this one picks the connection type from the provider
        /// argument, which lets CreateConnection override Provider for a single connection.
        /// </summary>
        private IDbConnection CreateConnectionInternal(string provider, string connectionString)
        {
            IDbConnection conn;

            switch (provider.ToLower())
            {
                case "mssql":
                case "microsoft.data.sqlclient":
                    conn = new SqlConnection(connectionString);
                    break;

                case "sqloledb":
                case "microsoft.jet.oledb.4.0":
                case "sybase.aseoledbprovider":
                    conn = new OleDbConnection(connectionString);
                    break;

                case "mysqlprov":
                    conn = new MySqlConnection(connectionString);
                    break;
                case "sqlite":
                    conn = new SQLiteConnection(connectionString);
                    break;
                default:
                    throw new OleDbHelperException("Unknown provider: " + Provider);
            }

            return conn;
        }

        /// <summary>
        /// Uses the persistent connection when one exists, otherwise OleDbConnectionString, so the
        /// adapter either shares the open connection or manages its own.
        /// </summary>
        private DbDataAdapter CreateDataAdapter(string sql)
        {
            return HasPersistentConnection ? CreateDataAdapter(sql, PersistentConnection) : CreateDataAdapter(sql, OleDbConnectionString);
        }

        /// <summary>
        /// Lists sys.objects rows whose type_desc is in routineTypes, returning each object's
        /// parent table name and its own name under columnName. It excludes Microsoft-shipped
        /// objects, objects tagged with the 'microsoft_database_tools_support' extended property,
        /// and objects of sysdiagrams, ordered by name. The types are quoted and comma-joined into
        /// the SQL text, so {"A","B"} becomes 'A','B'; callers here pass fixed literals.
        /// </summary>
        private DataTable GetRoutines(IDbConnection connection, IEnumerable<string> routineTypes,
            string columnName = "ROUTINE_NAME")
        {
            using (
                SqlDataAdapter sqlDataAdapter =
                    new SqlDataAdapter(
                        $@"select OBJECT_NAME(o.parent_object_id) AS TableName, o.name as {columnName} from 
                    sys.objects            O LEFT OUTER JOIN    sys.extended_properties E ON O.object_id = E.major_id
                        WHERE    O.name IS NOT NULL    AND ISNULL(O.is_ms_shipped, 0) = 0    AND ISNULL(E.name, '') <> 'microsoft_database_tools_support'    AND O.type_desc IN ({string.Join(",", routineTypes.Select(x=>$"'{x}'").ToArray())})    AND ((OBJECT_NAME(o.parent_object_id) is null) or (OBJECT_NAME(o.parent_object_id) <> 'sysdiagrams'))
ORDER BY O.name",
                        (SqlConnection) connection))
            {
                sqlDataAdapter.SelectCommand.CommandTimeout = 0;

                DataTable schemaTable = new DataTable();
                sqlDataAdapter.Fill(schemaTable);

                return schemaTable;
            }
        }

        /// <summary>
        /// Informational messages are dropped entirely unless DetailedLogging is true. When it is
        /// true, they go to OnLogMessage and then to logger, if one is set.
        /// </summary>
        public void LogInfo(string message)
        {
            if (DetailedLogging)
            {
                OnLogMessage(message);
                logger?.LogInformation(message);
            }
        }

        /// <summary>
        /// Errors are never filtered by DetailedLogging; they always reach OnLogMessage and logger.
        /// </summary>
        public void LogError(string message)
        {
            OnLogMessage(message);
            logger?.LogError(message);
        }
    }
}
