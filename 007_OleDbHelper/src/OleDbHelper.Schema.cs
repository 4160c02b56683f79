/*
 * Reads a database's schema into an ADO.NET DataSet, lists other database objects, and runs hook
 * methods of updater classes loaded by reflection. GetDataSet builds on GetSchema, which first
 * runs FillTableSchema to add one empty DataTable per user table and then FillColumnSchema to give
 * those tables typed columns, primary keys, nullability, defaults and auto-increment flags. The
 * Provider string decides which extra path runs: SQL Server providers get identity columns from
 * INFORMATION_SCHEMA, and providers outside the five listed names are read through the ADOX
 * catalog. Methods that open a connection through OpenConnection close it in finally only when
 * that call opened it. Each updater hook goes through InvokeMember, which registers the assembly's
 * directory in AssemblyPaths for OnCurrentDomainAssemblyResolve and calls the named method on a
 * new instance.
 */
namespace OleDbHelper
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.OleDb;
    using System.Data.SqlClient;
    using System.Data.SQLite;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using ADODB;
    using Microsoft.Extensions.Logging;
    using FileSystemHelper;
    using MySql.Data.MySqlClient;

    [System.Reflection.Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public partial class OleDbHelper : MarshalByRefObject
    {
        /// <summary>
        /// Marker compared with relativeModelPath in BuildEntityFrameworkConnectionString; when
        /// they are equal, the model file name is appended as is instead of being resolved as a
        /// file system path.
        /// </summary>
        private const string EmbeddedResourcePath = "res://*/";

        /// <summary>
        /// Returns the schema plus data: after GetSchema has created typed, keyed tables, every
        /// non-system table is filled with all of its rows.
        /// </summary>
        public DataSet GetDataSet()
        {
            // The DataSet comes new from GetSchema, so the caller owns it and its disposal.
            DataSet ds = this.GetSchema();

            // Tables are filled one at a time. With constraint checking off, rows that clash with
            // the primary keys or unique constraints set up by FillColumnSchema do not make Fill
            // throw.
            ds.EnforceConstraints = false;

            for (int x = 0; x < ds.Tables.Count; x++)
            {
                DataTable tbl = ds.Tables[x];
                string tableName = tbl.TableName;

                if (IsSystemTable(tableName) == false)
                {
                    string escapedTableName = this.GetEscapedTableName(tableName);

                    // The logged text is exactly the query handed to the adapter below.
                    this.LogSchema("SELECT * FROM " + escapedTableName);

                    // Sets the culture of the current thread to en-US before each fill. It is not
                    // restored afterwards, so it stays in effect on this thread after the method
                    // returns.
                    Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                    IDbDataAdapter adapter = this.CreateDataAdapter(
                        "SELECT * FROM " + escapedTableName,
                        this.OleDbConnectionString
                        );

                    // A data adapter names its first result "Table". Mapping that name to the real
                    // table name makes Fill load rows into the existing DataTable created by
                    // GetSchema, instead of adding a new table called "Table".
                    adapter.TableMappings.Add("Table", tableName);
                    adapter.Fill(ds);
                }
            }

            return ds;
        }

        /// <summary>
        /// Order matters: FillColumnSchema walks ds.Tables, so the tables must be added first. On
        /// any failure the partly built set is disposed and the original exception is rethrown, so
        /// a caller never receives a half-filled schema.
        /// </summary>
        public DataSet GetSchema()
        {
            DataSet ds = new DataSet();

            try
            {
                this.FillTableSchema(ds);
                this.FillColumnSchema(ds);
            }
            catch
            {
                ds.Dispose();
                throw;
            }

            return ds;
        }

        /// <summary>
        /// Adds one empty DataTable per user table, sorted by name. Each connection type queries
        /// its own schema collection. SqlConnection is restricted to "BASE TABLE" and OLE DB to
        /// "TABLE", while MySQL and SQLite return every row of "Tables". For any other connection
        /// type dt stays null and nothing is added.
        /// </summary>
        public void FillTableSchema(DataSet ds)
        {
            this.LogSchema(this.OleDbConnectionString);

            IDbConnection conn = null;
            var doCloseConnection = false;

            try
            {
                conn = this.CreateConnection(this.OleDbConnectionString);

                // True only if this call opened the connection, so a connection that was already
                // open is left open by the finally block.
                doCloseConnection = this.OpenConnection(conn);

                DataTable dt = null;

                if (conn is SqlConnection)
                {
                    // The four restrictions of the SqlClient "Tables" collection are catalog,
                    // owner, table name and table type, in that order; null means no filter on
                    // that position.
                    var filters = new string[4] { null, null, null, "BASE TABLE" };
                    dt = ((SqlConnection)conn).GetSchema("Tables", filters);
                }
                else if (conn is OleDbConnection)
                {
                    dt = ((OleDbConnection)conn).GetOleDbSchemaTable(
                            OleDbSchemaGuid.Tables,
                            new object[] { null, null, null, "TABLE" }
                            );
                }
                else if (conn is MySqlConnection)
                {
                    dt = ((MySqlConnection)conn).GetSchema("Tables");
                }
                else if (conn is SQLiteConnection)
                {
                    dt = ((SQLiteConnection)conn).GetSchema("Tables");
                }

                if (dt != null)
                {
                    var names = new List<string>();

                    foreach (DataRow row in dt.Rows)
                    {
                        var o = row["TABLE_NAME"];

                        // Names such as "sqlite_sequence" or "sysdiagrams" are dropped here, so no
                        // DataTable is created for them.
                        if (o != null && !IsSystemTable(o.ToString()))
                        {
                            string tableName = o.ToString();
                            names.Add(tableName);
                        }
                    }

                    // Sorting makes the table order independent of the order the provider returns:
                    // for example "Orders", "Customers" becomes Customers, Orders. OrderBy on
                    // strings uses the default comparer of the current culture.
                    foreach (string name in names.OrderBy(x => x))
                    {
                        ds.Tables.Add(name);
                    }

                    // The return runs inside try, so finally still closes a connection this method
                    // opened.
                    return;
                }
            }
            finally
            {
                if (doCloseConnection)
                {
                    this.CloseConnection(conn);
                }
            }
        }

        /// <summary>
        /// Opens conn unless its state is already Open, and reports whether it did. Callers keep
        /// that flag and pass conn to CloseConnection only when it is true, so a connection handed
        /// in open stays open for its owner. A null connection throws ArgumentNullException.
        /// </summary>
        public bool OpenConnection(IDbConnection conn)
        {
            if (conn == null)
            {
                throw new ArgumentNullException("conn");
            }

            if (conn.State != ConnectionState.Open)
            {
                this.LogConnection(conn.ConnectionString + " Open");
                conn.Open();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Mirror of OpenConnection: closes conn when its state is anything other than Closed and
        /// returns true in that case, or false when nothing was done. A null connection throws
        /// ArgumentNullException.
        /// </summary>
        public bool CloseConnection(IDbConnection conn)
        {
            if (conn == null)
            {
                throw new ArgumentNullException("conn");
            }

            if (conn.State != ConnectionState.Closed)
            {
                this.LogConnection(conn.ConnectionString + " Close");
                conn.Close();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Procedures and functions share GetDatabaseRoutines; only the schema kind string passed
        /// to GetSchemaTable differs.
        /// </summary>
        public List<string> GetDatabaseProcedures()
        {
            return this.GetDatabaseRoutines("procedures");
        }

        public List<string> GetDatabaseFunctions()
        {
            return this.GetDatabaseRoutines("functions");
        }

        /// <summary>
        /// Lists trigger names from the "triggers" schema kind, scoped by DatabaseName and
        /// GetTableSchemaName(). A null schema table yields an empty list. The names are sorted
        /// with the default string comparer and each one is logged.
        /// </summary>
        public List<string> GetTriggers()
        {
            var triggers = new List<string>();

            IDbConnection conn = this.CreateConnection(this.OleDbConnectionString);

            DataTable schemaTable = this.GetSchemaTable(conn, this.DatabaseName, this.GetTableSchemaName(), "triggers", null);

            if (schemaTable != null)
            {
                foreach (DataRow row in schemaTable.Rows)
                {
                    var o = row["TRIGGER_NAME"];

                    if (o != null)
                    {
                        triggers.Add(o.ToString());
                    }
                }
            }

            triggers.Sort();

            foreach (var s in triggers)
            {
                this.LogSchema("Found trigger: " + s);
            }

            return triggers;
        }

        /// <summary>
        /// Runs only for the providers "mssql" and "microsoft.data.sqlclient", compared after
        /// lowercasing. Any other provider gets an empty list without a connection being opened.
        /// Each entry is "catalog.table.column", for example catalog Docs, table Articles and
        /// column Body give "Docs.Articles.Body".
        /// </summary>
        public List<string> GetFullTextCatalogIndexColumns()
        {
            if (this.Provider.ToLower() != "mssql" && this.Provider.ToLower() != "microsoft.data.sqlclient")
            {
                return new List<string>();
            }

            var fullTextCatalogIndexColumns = new List<string>();

            var doCloseConnection = false;

            IDbConnection conn = this.CreateConnection(this.OleDbConnectionString);

            try
            {
                // Joins catalogs to full-text indexes, to their index columns and to sys.columns,
                // so that catalog, table and column names come back as text rather than ids.
                string cmd = "SELECT fc.name As FullTextCatalogName, object_name(fi.object_id) as TableName, c.name as ColumnName FROM sys.fulltext_catalogs fc  join sys.fulltext_indexes fi on fi.fulltext_catalog_id = fc.fulltext_catalog_id  join sys.fulltext_index_columns ic on ic.object_id = fi.object_id  join sys.columns c on c.object_id = ic.object_id and c.column_id = ic.column_id";

                using (IDbCommand dbCommand = this.CreateCommand(cmd, conn))
                {
                    // The connection is opened only after the command exists and inside try, so
                    // the finally block can close it whether or not the reader fails.
                    doCloseConnection = this.OpenConnection(conn);

                    using (IDataReader reader = dbCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var fullTextCatalogName = reader["FullTextCatalogName"].ToString();
                            var tableName = reader["TableName"].ToString();
                            var columnName = reader["ColumnName"].ToString();

                            fullTextCatalogIndexColumns.Add($"{fullTextCatalogName}.{tableName}.{columnName}");
                        }
                    }
                }
            }
            finally
            {
                if (doCloseConnection)
                {
                    this.CloseConnection(conn);
                }
            }

            return fullTextCatalogIndexColumns;
        }

        /// <summary>
        /// Each entry joins the TableName and IndexName fields of a row from the "indexes" schema
        /// kind, for example "Orders" and "IX_Date" give "Orders.IX_Date". A schema table without
        /// those columns makes the row indexer throw. The list is sorted and logged.
        /// </summary>
        public List<string> GetDatabaseIndexes()
        {
            var indexes = new List<string>();

            IDbConnection conn = this.CreateConnection(this.OleDbConnectionString);

            DataTable indexesTable = this.GetSchemaTable(conn, this.DatabaseName, this.GetTableSchemaName(), "indexes", null);

            if (indexesTable != null)
            {
                foreach (DataRow row in indexesTable.Rows)
                {
                    indexes.Add(row["TableName"] + "." + row["IndexName"]);
                }
            }

            indexes.Sort();

            foreach (var s in indexes)
            {
                this.LogSchema("Found index: " + s);
            }

            return indexes;
        }

        /// <summary>
        /// Built in the same way as GetDatabaseIndexes, but from the "constraints" kind and its
        /// ConstraintName field, for example "Orders.FK_Customer".
        /// </summary>
        public List<string> GetDatabaseConstraints()
        {
            var constraints = new List<string>();

            IDbConnection conn = this.CreateConnection(this.OleDbConnectionString);

            DataTable constraintsTable = this.GetSchemaTable(conn, this.DatabaseName, this.GetTableSchemaName(), "constraints", null);

            if (constraintsTable != null)
            {
                foreach (DataRow row in constraintsTable.Rows)
                {
                    constraints.Add(row["TableName"] + "." + row["ConstraintName"]);
                }
            }

            constraints.Sort();

            foreach (var s in constraints)
            {
                this.LogSchema("Found constraint: " + s);
            }

            return constraints;
        }

        /// <summary>
        /// Fills the column schema of every table in the data set.
        /// </summary>
        /// <param name="ds"></param>
        public void FillColumnSchema(DataSet ds)
        {
            // One connection serves every GetSchemaTable call in the loop and is later handed to
            // FillColumnSchemaUsingInformationSchema.
            IDbConnection conn = this.CreateConnection(this.OleDbConnectionString);
            // Walks the tables added by FillTableSchema, so GetSchema must run that method first
            // or the set has no tables to fill.
            foreach (DataTable table in ds.Tables)
            {
                var tableName = table.TableName;

                this.LogSchema("Table name: " + tableName);

                if (IsSystemTable(tableName) == false)
                {
                    // Unlike the other schema lookups in this file, catalog and schema are passed
                    // as null here and the lookup is narrowed only by table name.
                    DataTable schemaTable = this.GetSchemaTable(conn, null, null, "columns", tableName);

                    // Getting the primary key information.
                    DataTable primaryKeyTable = this.GetSchemaTable(conn, null, null, "primary_keys", tableName);

                    // Primary key names are kept in the order of the key schema rows. The list
                    // feeds GetDataType's isPrimaryKey flag and later the PrimaryKey array.
                    var primaryKeys = new List<string>();

                    if (primaryKeyTable == null)
                    {
                        this.LogSchema("Could not get primary keys.");
                    }
                    else
                    {
                        this.LogSchema("Number of primary key columns: " + primaryKeyTable.Rows.Count);
                        for (int x = 0; x < primaryKeyTable.Rows.Count; x++)
                        {
                            DataRow row = primaryKeyTable.Rows[x];
                            var name = row["COLUMN_NAME"].ToString();
                            this.LogSchema("Primary Key = " + name);
                            primaryKeys.Add(name);
                        }
                    }

                    // Getting the table schema information.
                    if (schemaTable != null)
                    {
                        this.LogSchema("Number of columns in table \"" + tableName + "\": " + schemaTable.Rows.Count);
                        // Logs the layout of the schema table, which varies by provider; the reads
                        // below depend on which of these columns exist.
                        foreach (DataColumn column in schemaTable.Columns)
                        {
                            this.LogSchema("column " + column.Ordinal + ": " + column.ColumnName);
                        }

                        for (int x = 0; x < schemaTable.Rows.Count; x++)
                        {
                            DataRow row = schemaTable.Rows[x];
                            // Two layouts are handled: one with COLUMN_NAME and DATA_TYPE fields,
                            // and one with name and type fields that also carries notnull and
                            // AUTOINCREMENT. Each optional field below is read only when its
                            // column exists and stays DBNull otherwise.
                            object o = schemaTable.Columns.Contains("COLUMN_NAME") ? row["COLUMN_NAME"] : row["name"];

                            if (o != null)
                            {
                                object typeObject = schemaTable.Columns.Contains("DATA_TYPE") ? row["DATA_TYPE"] : row["type"];
                                object maxLengthObject = DBNull.Value;

                                // Only the DATA_TYPE layout carries a length column. In the other
                                // layout a length can still come from a "(n)" suffix on the type
                                // name, handled further down.
                                if (schemaTable.Columns.Contains("DATA_TYPE"))
                                {
                                    maxLengthObject = row["CHARACTER_MAXIMUM_LENGTH"];
                                }

                                object dateTimePrecision = DBNull.Value;

                                if (schemaTable.Columns.Contains("DATETIME_PRECISION"))
                                {
                                    dateTimePrecision = row["DATETIME_PRECISION"];
                                }

                                object numericPrecision = DBNull.Value;

                                if (schemaTable.Columns.Contains("NUMERIC_PRECISION"))
                                {
                                    numericPrecision = row["NUMERIC_PRECISION"];
                                }

                                object numericScale = DBNull.Value;

                                if (schemaTable.Columns.Contains("NUMERIC_SCALE"))
                                {
                                    numericScale = row["NUMERIC_SCALE"];
                                }

                                object allowDbNull = DBNull.Value;

                                if (schemaTable.Columns.Contains("IS_NULLABLE"))
                                {
                                    allowDbNull = row["IS_NULLABLE"];
                                }

                                object autoIncrementObject = DBNull.Value;

                                // An EXTRA value of exactly "auto_increment" later marks the
                                // column as auto-increment.
                                if (schemaTable.Columns.Contains("EXTRA"))
                                {
                                    autoIncrementObject = row["EXTRA"];
                                }

                                object allowDbNullSQLite = DBNull.Value;

                                // A notnull value of "0" later makes the column nullable.
                                if (schemaTable.Columns.Contains("notnull"))
                                {
                                    allowDbNullSQLite = row["notnull"];
                                }

                                object autoIncrementSQLiteObject = DBNull.Value;

                                if (schemaTable.Columns.Contains("AUTOINCREMENT"))
                                {
                                    autoIncrementSQLiteObject = row["AUTOINCREMENT"];
                                }

                                object defaultValueObject = DBNull.Value;

                                if (schemaTable.Columns.Contains("COLUMN_DEFAULT"))
                                {
                                    defaultValueObject = row["COLUMN_DEFAULT"];
                                }

                                var name = o.ToString();

                                foreach (DataColumn column in schemaTable.Columns)
                                {
                                    this.LogSchema(column.ColumnName + "=" + row[column]);
                                }

                                string typeName = null;
                                string dateTimePrecisionName = null;
                                string precision = null;
                                string scale = null;
                                string allowDBNull = null;
                                string extra = null;
                                string allowDBNullSQLite = null;
                                string autoIncrementSQLite = null;
                                object defaultValue = null;

                                // Each DBNull becomes a null string, so the equality tests on
                                // nullability and auto-increment simply fail when a field is
                                // missing.
                                if (typeObject != DBNull.Value)
                                {
                                    typeName = typeObject.ToString();
                                }

                                if (dateTimePrecision != DBNull.Value)
                                {
                                    dateTimePrecisionName = dateTimePrecision.ToString();
                                }

                                if (numericPrecision != DBNull.Value)
                                {
                                    precision = numericPrecision.ToString();
                                }

                                if (numericScale != DBNull.Value)
                                {
                                    scale = numericScale.ToString();
                                }

                                if (allowDbNull != DBNull.Value)
                                {
                                    allowDBNull = allowDbNull.ToString();
                                }

                                if (autoIncrementObject != DBNull.Value)
                                {
                                    extra = autoIncrementObject.ToString();
                                }

                                if (allowDbNullSQLite != DBNull.Value)
                                {
                                    allowDBNullSQLite = allowDbNullSQLite.ToString();
                                }

                                if (autoIncrementSQLiteObject != DBNull.Value)
                                {
                                    autoIncrementSQLite = autoIncrementSQLiteObject.ToString();
                                }

                                // A default whose text is "NULL" counts as no default.
                                if (defaultValueObject != DBNull.Value && defaultValueObject.ToString() != "NULL")
                                {
                                    defaultValue = defaultValueObject;
                                }

                                // Splits a size suffix off the type name. For example
                                // "varchar(50)" splits into "varchar", "50" and "", giving
                                // typeName "varchar" and length "50". "decimal(10,2)" yields
                                // "10,2", which is used only if the column ends up as a string.
                                if (typeName.Contains("("))
                                {
                                    string[] typeNameParts = typeName.Split(new[] { '(', ')' });
                                    typeName = typeNameParts[0];
                                    maxLengthObject = typeNameParts[1];
                                }

                                // ProviderName, not Provider, chooses the integer width inside
                                // GetDataType.
                                var type = GetDataType(this.ProviderName, typeName, dateTimePrecisionName, primaryKeys.Contains(name));

                                this.LogSchema("Data Type: " + type);

                                using (DataColumn datacol = new DataColumn(name, type))
                                {
                                    if (type.FullName == "System.String")
                                    {
                                        // A string column with no reported length gets MaxLength
                                        // 0.
                                        int? maxLength = 0;

                                        // This step is needed since sometimes the returned value is
                                        // longer then what can fit into an Int32.
                                        if (maxLengthObject != DBNull.Value)
                                        {
                                            try
                                            {
                                                // Lengths too large for Int32 overflow and become
                                                // -1, and a reported -1 follows the same path. Both
                                                // end as 1073741823: for example "4294967295"
                                                // overflows and gives 1073741823. Text that is not a
                                                // number throws FormatException, which is not caught
                                                // here.
                                                maxLength = Int32.Parse(maxLengthObject.ToString());
                                            }
                                            catch (OverflowException)
                                            {
                                                maxLength = -1;
                                            }

                                            if (maxLength == -1)
                                            {
                                                maxLength = 1073741823;
                                            }
                                        }

                                        datacol.MaxLength = maxLength.Value;
                                    }

                                    // Nullable only when IS_NULLABLE is "YES" or "True", or
                                    // notnull is "0". Any other value, or a missing field, gives
                                    // false.
                                    datacol.AllowDBNull = allowDBNull == "YES"
                                        || allowDBNull == "True" || allowDBNullSQLite == "0";

                                    // This is only the first pass on auto-increment; the ADOX and
                                    // INFORMATION_SCHEMA passes after the loop can still set it to
                                    // true.
                                    datacol.AutoIncrement = extra == "auto_increment"
                                        || autoIncrementSQLite == "True";

                                    if (defaultValue != null)
                                    {
                                        // DateTime and Guid columns with any default are given
                                        // DateTime.MinValue or Guid.Empty; the default text is not
                                        // parsed.
                                        if (datacol.DataType == typeof(DateTime))
                                        {
                                            datacol.DefaultValue = DateTime.MinValue;
                                        }
                                        else if (datacol.DataType == typeof(Guid))
                                        {
                                            datacol.DefaultValue = Guid.Empty;
                                        }
                                        else
                                        {
                                            this.LogSchema("Default Value: " + defaultValue);

                                            // Strips one wrapping layer: "'abc'" becomes "abc",
                                            // "('x')" becomes "x" and "((0))" becomes "0". Other
                                            // forms, such as "(0)" or "getdate()", pass through
                                            // unchanged. An opening quote or bracket without its
                                            // matching end throws DatabaseSchemaException.
                                            if (defaultValue.ToString().StartsWith("'"))
                                            {
                                                if (!defaultValue.ToString().EndsWith("'"))
                                                {
                                                    throw new DatabaseSchemaException(
                                                        string.Format(
                                                            "Default value [{0}] for column '{1}' must end with ' if it starts with '.",
                                                            defaultValue,
                                                            name));
                                                }

                                                defaultValue = defaultValue.ToString().Substring(1, defaultValue.ToString().Length - 2);
                                            }
                                            else if (defaultValue.ToString().StartsWith("('"))
                                            {
                                                if (!defaultValue.ToString().EndsWith("')"))
                                                {
                                                    throw new DatabaseSchemaException(
                                                        string.Format(
                                                            "Default value [{0}] for column '{1}' must end with ') if it starts with ('.",
                                                            defaultValue,
                                                            name));
                                                }

                                                defaultValue = defaultValue.ToString().Substring(2, defaultValue.ToString().Length - 4);
                                            }
                                            else if (defaultValue.ToString().StartsWith("(("))
                                            {
                                                if (!defaultValue.ToString().EndsWith("))"))
                                                {
                                                    throw new DatabaseSchemaException(
                                                        string.Format(
                                                            "Default value [{0}] for column '{1}' must end with )) if it starts with ((.",
                                                            defaultValue,
                                                            name));
                                                }

                                                defaultValue = defaultValue.ToString().Substring(2, defaultValue.ToString().Length - 4);
                                            }

                                            // Unlike the provider tests after the loop, this
                                            // comparison is case-sensitive. A MySQL bit default of
                                            // "b'1'" becomes true and any other text false; since
                                            // "b'1'" does not start with a quote, it reaches this
                                            // test unstripped.
                                            if (this.Provider == "mysqlprov" && datacol.DataType == typeof(bool))
                                            {
                                                defaultValue = defaultValue.ToString() == "b'1'";
                                            }

                                            // DataColumn converts the assigned value to the
                                            // column's DataType, so a text default such as "0" on
                                            // an Int32 column is stored as the number 0.
                                            datacol.DefaultValue = defaultValue;
                                        }
                                    }

                                    // When the schema reports a column name twice, the first
                                    // column is kept and later ones are dropped.
                                    if (!ds.Tables[tableName].Columns.Contains(datacol.ColumnName))
                                    {
                                        ds.Tables[tableName].Columns.Add(datacol);
                                    }
                                }
                            }
                        }
                    }

                    // Composite keys keep the order of primaryKeys, so the PrimaryKey array
                    // follows the order of the primary key schema rows.
                    if (primaryKeys.Count > 0)
                    {
                        DataColumn[] keyCol = new DataColumn[primaryKeys.Count];
                        for (var keyColCtr = 0; keyColCtr < primaryKeys.Count; keyColCtr++)
                        {
                            keyCol[keyColCtr] = ds.Tables[tableName].Columns[primaryKeys[keyColCtr]];
                        }

                        ds.Tables[tableName].PrimaryKey = keyCol;
                    }

                    // Providers other than the five listed names, compared case-insensitively,
                    // read auto-increment flags table by table through ADOX.
                    if (string.Compare(this.Provider, "sqloledb", StringComparison.OrdinalIgnoreCase) != 0
                        && string.Compare(this.Provider, "mssql", StringComparison.OrdinalIgnoreCase) != 0
                        && string.Compare(this.Provider, "microsoft.data.sqlclient", StringComparison.OrdinalIgnoreCase) != 0
                        && string.Compare(this.Provider, "mysqlprov", StringComparison.OrdinalIgnoreCase) != 0
                        && string.Compare(this.Provider, "sqlite", StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        this.FillColumnSchemaUsingAdoxInterface(ds, tableName);
                    }
                }
            }

            // The SQL Server family gets its identity columns in one query for all tables after
            // the loop, using the shared connection.
            if (string.Compare(this.Provider, "sqloledb", StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(this.Provider, "mssql", StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(this.Provider, "microsoft.data.sqlclient", StringComparison.OrdinalIgnoreCase) == 0)
            {
                this.FillColumnSchemaUsingInformationSchema(conn, ds);
            }
        }

        /// <summary>
        /// Builds the whole schema (every table, every column) on each call, then returns the
        /// column names of the one requested table in DataTable order.
        /// </summary>
        public List<string> GetColumns(string table)
        {
            DataSet ds = this.GetSchema();
            var columns = new List<string>();

            foreach (DataColumn col in ds.Tables[table].Columns)
            {
                columns.Add(col.ColumnName);
            }

            return columns;
        }

        /// <summary>
        /// Like GetColumns, this rebuilds the full schema before looking up one column's CLR type.
        /// </summary>
        public Type GetColumnType(string table, string field)
        {
            DataSet ds = this.GetSchema();
            return ds.Tables[table].Columns[field].DataType;
        }

        /// <summary>
        /// Goes through ExecuteSqlReturnStringList, so non-SQL-Server providers get an empty list.
        /// Names come back in query order, unsorted.
        /// </summary>
        public List<string> GetViews()
        {
            return this.ExecuteSqlReturnStringList("SELECT name FROM sys.views", "name");
        }

        /// <summary>
        /// Returns SQL users that have a default schema, leaving out dbo and guest.
        /// </summary>
        public List<string> GetUsers()
        {
            return this.ExecuteSqlReturnStringList("SELECT name FROM sys.database_principals where type_desc='SQL_USER' and default_schema_name is not null and name not in ('dbo','guest')", "name");
        }

        public List<string> GetMaintenancePlans()
        {
            return this.ExecuteSqlReturnStringList("select name from msdb.dbo.sysmaintplan_plans", "name");
        }

        /// <summary>
        /// Job names from msdb, leaving out jobs in the 'Report Server' category.
        /// </summary>
        public List<string> GetJobs()
        {
            return this.ExecuteSqlReturnStringList("select sysjobs.name from msdb.dbo.sysjobs join msdb.dbo.syscategories on sysjobs.category_id = syscategories.category_id where syscategories.name <> 'Report Server'", "name");
        }

        /// <summary>
        /// Single quotes in the name are doubled, so O'Brien becomes 'O''Brien' in the query. A
        /// null name formats as an empty string. The scalar is cast to int, which matches the type
        /// count(*) returns on SQL Server.
        /// </summary>
        public bool JobExists(string jobName)
        {
            var sql = string.Format("select count(*) from msdb.dbo.sysjobs where name = '{0}'", jobName?.Replace("'", "''"));
            return (int)this.ExecuteSqlScalar(this.ProviderLessConnectionString, sql, "Job exists") > 0;
        }

        public void DeleteJob(string jobName)
        {
            // Runs on the connection from CreateMasterConnection, with quotes in the job name
            // doubled as in JobExists.
            this.ExecuteSqlReturn(CreateMasterConnection(), "EXEC msdb.dbo.sp_delete_job @job_name=N'" + jobName?.Replace("'", "''") + "'", "@ReturnCode");
        }

        /// <summary>
        /// <see cref="http://msdn.microsoft.com/en-us/library/ms143179.aspx" />.
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private static bool IsSystemTable(string tableName)
        {
            var isSystemTable = false;
            var tableLower = tableName.ToLower();

            switch (tableLower)
            {
                case "sysdiagrams":
                    isSystemTable = true;
                    break;

                case "ijdbc_function_escapes":
                    isSystemTable = true;
                    break;

                case "sqlite_sequence":
                    isSystemTable = true;
                    break;

                case "table":
                    isSystemTable = true;
                    break;
            }

            return isSystemTable;
        }

        /// <summary>
        /// <see cref="http://msdn.microsoft.com/en-us/library/windows/desktop/ms714556(v=vs.85).aspx" />.
        /// </summary>
        private static Type GetDataType(string providerName, string dataType, string dateTimePrecision, bool isPrimaryKey)
        {
            Type type = null;

            if (dataType != null)
            {
                switch (dataType)
                {
                    case "2":
                    case "smallint":
                        type = typeof(Int16);
                        break;
                    case "17":
                    case "tinyint":
                        type = typeof(Int32);
                        break;
                    case "3":
                    case "int":
                    case "integer":
                        if (providerName == "system.data.sqlite.ef6")
                        {
                            type = typeof(Int64);
                        }
                        else
                        {
                            type = typeof(Int32);
                        }

                        break;
                    case "4":
                    case "5":
                    case "double":
                    case "real":
                    case "float":
                        type = typeof(double);
                        break;
                    case "6":
                    case "numeric":
                    case "decimal":
                    case "money":
                        type = typeof(decimal);
                        break;
                    case "7":
                        // Sometimes dateTimePrecision is System.DBNull.Value.
                        type = !string.IsNullOrEmpty(dateTimePrecision) ? typeof(DateTime) : typeof(String);
                        break;
                    case "11":
                    case "bit":
                    case "bool":
                        type = typeof(bool);
                        break;
                    case "20":
                    case "bigint":
                        type = typeof(Int64);
                        break;
                    case "72":
                    case "guid":
                    case "uniqueidentifier":
                        type = typeof(Guid);
                        break;
                    case "128":
                    case "image":
                    case "binary":
                    case "varbinary":
                    case "blob":
                    case "timestamp":
                        type = typeof(byte[]);
                        break;
                    case "129":
                    case "130":
                    case "varchar":
                    case "nvarchar":
                    case "text":
                    case "char":
                    case "nchar":
                    case "mediumtext":
                    case "longtext":
                    case "ntext":
                        type = typeof(String);
                        break;
                    case "131":
                        type = typeof(Int32);
                        break;
                    case "135":
                    case "datetime":
                    case "smalldatetime":
                    case "datetime2":
                        type = typeof(DateTime);
                        break;
                    default:
                        throw new DatabaseSchemaException("Unknown DataType: " + dataType);
                }
            }

            return type;
        }

        /// <summary>
        /// Collects routine names from ROUTINE_NAME, or from PROCEDURE_NAME when that column is
        /// absent. Text from the first ';' onward is dropped, so "MyProc;1" becomes "MyProc", but
        /// ";1" is kept because its ';' is at index 0. The list is sorted and logged with its kind.
        /// </summary>
        private List<string> GetDatabaseRoutines(string schemaType)
        {
            var routines = new List<string>();

            IDbConnection conn = this.CreateConnection(this.OleDbConnectionString);

            DataTable schemaTable = this.GetSchemaTable(conn, this.DatabaseName, this.GetTableSchemaName(), schemaType, null);

            if (schemaTable != null)
            {
                foreach (DataRow row in schemaTable.Rows)
                {
                    object name = schemaTable.Columns.Contains("ROUTINE_NAME") ? row["ROUTINE_NAME"] : row["PROCEDURE_NAME"];

                    if (name != null)
                    {
                        var n = name.ToString();
                        var versionTermPos = n.IndexOf(';');
                        if (versionTermPos > 0)
                        {
                            n = n.Substring(0, versionTermPos);
                        }

                        routines.Add(n);
                    }
                }
            }

            routines.Sort();

            foreach (var s in routines)
            {
                this.LogSchema(string.Format("Found {0}: {1}", schemaType, s));
            }

            return routines;
        }

        /// <summary>
        /// Sets AutoIncrement on every column that COLUMNPROPERTY reports as an identity within the
        /// schema from GetTableSchemaName(). The schema name goes straight into the query text.
        /// </summary>
        private void FillColumnSchemaUsingInformationSchema(IDbConnection conn, DataSet ds)
        {
            var doCloseConnection = false;

            try
            {
                var cmd = string.Format(
                    "SELECT COLUMN_NAME, TABLE_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = '{0}' AND COLUMNPROPERTY(object_id(TABLE_SCHEMA + '.' + TABLE_NAME), COLUMN_NAME, 'IsIdentity') = 1",
                    this.GetTableSchemaName());

                using (IDbCommand dbCommand = this.CreateCommand(cmd, conn))
                {
                    doCloseConnection = this.OpenConnection(conn);

                    using (IDataReader reader = dbCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Names are trimmed before lookup, so padded values from the server
                            // still match DataSet names.
                            var columnName = reader["COLUMN_NAME"].ToString().Trim();
                            var tableName = reader["TABLE_NAME"].ToString().Trim();

                            // The DataTableCollection and DataColumnCollection indexers return
                            // null for unknown names, so identity columns of tables or columns
                            // missing from the DataSet are skipped.
                            DataTable table = ds.Tables[tableName];

                            if (table != null)
                            {
                                DataColumn col = table.Columns[columnName];

                                if (col != null)
                                {
                                    col.AutoIncrement = true;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (doCloseConnection)
                {
                    this.CloseConnection(conn);
                }
            }
        }

        /// <summary>
        /// Opens its own ADODB connection with the OLE DB string and binds an ADOX catalog to it.
        /// It then reads each column's "AutoIncrement" property as text, parsed with bool.Parse (so
        /// "True" or "False"), and flags matching DataSet columns.
        /// </summary>
        private void FillColumnSchemaUsingAdoxInterface(DataSet ds, string tableName)
        {
            this.LogSchema("Using ADOX interface...");

            ADODB.ConnectionClass conn = new ConnectionClass();

            try
            {
                ADOX.CatalogClass adoxDB = new ADOX.CatalogClass();

                this.LogConnection(this.OleDbConnectionString + " Open");
                conn.Open(this.OleDbConnectionString, null, null, 0);

                adoxDB.ActiveConnection = conn;

                for (var i = 0; i < adoxDB.Tables[tableName].Columns.Count; i++)
                {
                    ADOX.Column col = adoxDB.Tables[tableName].Columns[i];

                    if (bool.Parse(col.Properties["AutoIncrement"].Value.ToString()))
                    {
                        this.LogSchema("AutoIncrement = " + col.Name);
                        ds.Tables[tableName].Columns[col.Name].AutoIncrement = true;
                    }
                }
            }
            finally
            {
                // ADODB reports State as an int, so it is compared with the numeric value of
                // adStateOpen; the connection is closed only when it actually opened.
                if (conn.State == (int)ObjectStateEnum.adStateOpen)
                {
                    this.LogConnection(conn.ConnectionString + " Close");
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// SQL Server only, gated like GetFullTextCatalogIndexColumns. Reads one named column from
        /// every row, as text, in the order the reader returns.
        /// </summary>
        private List<string> ExecuteSqlReturnStringList(string sql, string columnName)
        {
            if (this.Provider.ToLower() != "mssql" && this.Provider.ToLower() != "microsoft.data.sqlclient")
            {
                return new List<string>();
            }

            var values = new List<string>();
            var doCloseConnection = false;

            IDbConnection conn = this.CreateConnection(this.OleDbConnectionString);

            try
            {
                using (IDbCommand dbCommand = this.CreateCommand(sql, conn))
                {
                    doCloseConnection = this.OpenConnection(conn);

                    using (IDataReader reader = dbCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var name = reader[columnName].ToString();
                            values.Add(name);
                        }
                    }
                }
            }
            finally
            {
                if (doCloseConnection)
                {
                    this.CloseConnection(conn);
                }
            }

            return values;
        }

        private static Assembly OnCurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string simpleName = new AssemblyName(args.Name).Name;
            string assemblyPath = AssemblyPaths.FirstOrDefault(x => File.Exists(Path.Combine(x, string.Format("{0}.dll", simpleName))));

            if (assemblyPath == null)
            {
                return null;
            }

            return Assembly.LoadFrom(Path.Combine(assemblyPath, string.Format("{0}.dll", simpleName)));
        }

        /// <summary>
        /// The hook wrappers below pack their arguments in the order the updater method expects and
        /// name the method to call.
        /// </summary>
        private void BeforeUpdate(string assemblyFileName, string databaseUpdateClassName, OleDbHelper source)
        {
            var arguments = new object[] { source };

            this.InvokeMember(assemblyFileName, databaseUpdateClassName, "BeforeUpdate", arguments);
        }

        private void UpdateAndCommitData(string assemblyFileName, string databaseUpdateClassName, OleDbHelper source, OleDbHelper destination, DataSet destinationSchema, DataSet dataSet)
        {
            object[] arguments = new object[] { source, destination, destinationSchema, dataSet };

            this.InvokeMember(assemblyFileName, databaseUpdateClassName, "UpdateAndCommitData", arguments);
        }

        private void BeforeApplyConstraints(string assemblyFileName, string databaseUpdateClassName, OleDbHelper destination)
        {
            var arguments = new object[] { destination };

            this.InvokeMember(assemblyFileName, databaseUpdateClassName, "BeforeApplyConstraints", arguments);
        }

        private void OnUpdated(string assemblyFileName, string databaseUpdateClassName, OleDbHelper db)
        {
            var arguments = new object[] { db };

            this.InvokeMember(assemblyFileName, databaseUpdateClassName, "OnUpdated", arguments);
        }

        private bool CanSkipDataMigration(string assemblyFileName, string databaseUpdateClassName, OleDbHelper db)
        {
            var arguments = new object[] { db };

            // The invoked method's result is unboxed to bool, so the updater method must return a
            // bool.
            return (bool)this.InvokeMember(assemblyFileName, databaseUpdateClassName, "CanSkipDataMigration", arguments);
        }

        private bool CanSkipStoredProcedureUpdate(string assemblyFileName, string databaseUpdateClassName, OleDbHelper db)
        {
            var arguments = new object[] { db };

            return (bool)this.InvokeMember(assemblyFileName, databaseUpdateClassName, "CanSkipStoredProcedureUpdate", arguments);
        }

        private object InvokeMember(string assemblyFile, string databaseUpdateClassName, string functionName, object[] arguments)
        {
            // The resolved full path is used both for loading and for registering its directory.
            var fullAssemblyFileName = FileHelper.FindFile(assemblyFile);
            this.LogInfo("Loading assembly file: " + fullAssemblyFileName);

            try
            {
                string directory = Path.GetDirectoryName(fullAssemblyFileName);

                // Registering the directory lets OnCurrentDomainAssemblyResolve find dependencies
                // stored next to the updater assembly. Each directory is added once.
                if (!AssemblyPaths.Contains(directory))
                {
                    AssemblyPaths.Add(directory);
                }

                // Removing before adding keeps exactly one subscription, however often this runs;
                // removing a handler that was never added does nothing.
                AppDomain.CurrentDomain.AssemblyResolve -= OnCurrentDomainAssemblyResolve;
                AppDomain.CurrentDomain.AssemblyResolve += OnCurrentDomainAssemblyResolve;

                // LoadFile loads exactly this file. Its dependencies are not probed from its
                // folder, which is why the resolve handler above is needed.
                Assembly updateAssembly = Assembly.LoadFile(fullAssemblyFileName);

                string schemaUpdateClassName = null;

                // An explicit class name wins. Otherwise the first class, in GetTypes order, that
                // implements an interface named IDatabaseUpdater is used. GetTypes can throw
                // ReflectionTypeLoadException, which is handled below.
                if (databaseUpdateClassName != null)
                {
                    schemaUpdateClassName = databaseUpdateClassName;
                }
                else
                {
                    foreach (Type type in updateAssembly.GetTypes())
                    {
                        if (type.IsClass == true && type.GetInterface("IDatabaseUpdater") != null)
                        {
                            schemaUpdateClassName = type.FullName;
                            break;
                        }
                    }
                }

                if (schemaUpdateClassName == null)
                {
                    throw new OleDbHelperException("Could not find class that inherits from IDatabaseUpdater in assembly: " + assemblyFile);
                }

                // The updater class needs a constructor that takes the single DetailedLogging
                // argument.
                var ctorArgs = new object[] { this.DetailedLogging };
                var updaterType = updateAssembly.GetType(schemaUpdateClassName);

                if (updaterType == null)
                {
                    throw new OleDbHelperException("Could not get type: " + schemaUpdateClassName + " in assembly: " + assemblyFile);
                }

                // Each hook call creates a fresh instance, so no state carries over from one hook
                // to the next.
                var updater = Activator.CreateInstance(updaterType, ctorArgs);

                // The method is looked up by name among public members before it is invoked, so a
                // missing hook gives a clear message instead of a reflection error.
                var method = updaterType.GetMethod(functionName);
                if (method == null)
                {
                    throw new OleDbHelperException(string.Format("Could not find method: {0} in assembly: {1}", functionName, assemblyFile));
                }

                return updaterType.InvokeMember(
                    functionName,
                    BindingFlags.InvokeMethod,
                    null,
                    updater,
                    arguments
                    );
            }
            catch (ReflectionTypeLoadException e)
            {
                // Adds each loader exception on its own line, so the wrapping exception shows
                // every type that failed to load. Other exceptions pass through unwrapped.
                var exception = e.ToString();

                if (e.LoaderExceptions != null)
                {
                    foreach (Exception nestedException in e.LoaderExceptions)
                    {
                        exception += Environment.NewLine + nestedException;
                    }
                }

                throw new OleDbHelperException(exception);
            }
        }

        public static string BuildEntityFrameworkConnectionString(string providerName, string entityFrameworkProviderConnectionString, string assemblyLocation, string relativeModelPath, string dataModelFileName)
        {
            string modelPath = relativeModelPath == EmbeddedResourcePath
                ? relativeModelPath + dataModelFileName
                : Path.Combine(Path.GetFullPath(Path.Combine(assemblyLocation, relativeModelPath)), dataModelFileName);

            return $"metadata={modelPath}.csdl|{modelPath}.ssdl|{modelPath}.msl;provider={providerName};provider connection string=\"{entityFrameworkProviderConnectionString}\"";
        }
    }
}
