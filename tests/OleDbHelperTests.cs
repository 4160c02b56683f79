/*
 * Tests OleDbHelper on SQLite files and on a MariaDB server, plus its connection-string, T-SQL and
 * size-formatting helpers that need no database. The class also acts as the fixture for
 * OleDbHelperMigrateTests. Each instance makes a unique temp folder, records every helper built
 * through Track, and on Dispose deletes those databases and then the folder. Sqlite and MariaDb
 * only build tracked helpers. SqliteShop and MariaDbShop also create the database and load a
 * script from the data/007 folder beside the test binaries. MariaDB server, user and password come
 * from environment variables, with local defaults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using OleDbHelper;
using Xunit;
using Db = OleDbHelper.OleDbHelper;

namespace Tests
{
    public class OleDbHelperTests : IDisposable
    {
        /// <summary>
        /// Scripts used by the tests: shop.sql, mariadb.sql and procedures.sql.
        /// </summary>
        private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "007");

        /// <summary>
        /// Each setting falls back to a local default only when its environment variable is unset.
        /// </summary>
        private static readonly string MariaDbServer = Environment.GetEnvironmentVariable("MARIADB_SERVER") ?? "127.0.0.1";
        private static readonly string MariaDbUser = Environment.GetEnvironmentVariable("MARIADB_USER") ?? "scientific";
        private static readonly string MariaDbPassword = Environment.GetEnvironmentVariable("MARIADB_PASSWORD") ?? "scientific";

        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so parallel instances never share a
        /// folder.
        /// </summary>
        private readonly string _dir =
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "oledbtests-" + Guid.NewGuid().ToString("N"))).FullName;

        internal string Dir => _dir;

        /// <summary>
        /// Holds every helper made through Track, including ones whose database is never created or
        /// is later moved away; Dispose deletes them all.
        /// </summary>
        private readonly List<Db> _databases = new List<Db>();

        public void Dispose()
        {
            foreach (Db db in _databases)
            {
                db.DeleteDatabase();
            }

            // The folder is removed last, after the databases whose SQLite files live in it.
            Directory.Delete(_dir, true);
        }

        private Db Track(string connectionString)
        {
            // No dialogs, one retry and no wait, so a failing call ends the test quickly instead
            // of blocking.
            var db = new Db(connectionString) { DisplayRetryDialogs = false, NumberOfRetries = 1, WaitRetriesInSeconds = 0 };
            _databases.Add(db);
            return db;
        }

        /// <summary>
        /// The name sets both the file, name.sqlite in the temp folder, and database=; two calls
        /// with one name point at the same file.
        /// </summary>
        internal Db Sqlite(string name = "shop") =>
            Track($"provider=sqlite;data source={Path.Combine(_dir, name + ".sqlite")};database={name}");

        /// <summary>
        /// With no name, each call gets a fresh database named "oledbhelper_" plus 32 hex digits; a
        /// name reuses an existing database, as MariaDbShop does.
        /// </summary>
        internal Db MariaDb(string name = null) =>
            Track($"provider=mysqlprov;server={MariaDbServer};database={name ?? "oledbhelper_" + Guid.NewGuid().ToString("N")};uid={MariaDbUser};pwd={MariaDbPassword}");

        // shop.sql on a new SQLite database
        internal Db SqliteShop()
        {
            Db db = Sqlite();
            db.CreateDatabase();
            db.RunSqlFile(Path.Combine(Data, "shop.sql"));
            return db;
        }

        // mariadb.sql, its $(DatabaseName) set the way the program prepares scripts, run from another database
        internal Db MariaDbShop(out Db scriptRunner, string outputFile = null)
        {
            Db shop = MariaDb();
            shop.CreateDatabase();
            scriptRunner = MariaDb();
            scriptRunner.CreateDatabase();
            // The runner's name is read here, before the script's USE switches the runner to the
            // shop database.
            MariaDb(scriptRunner.DatabaseName); // drops the runner's first database, as USE moves the runner
            string script = Path.Combine(_dir, "mariadb.sql");
            // The script is copied because UpdateForCompatibility rewrites the copy in place,
            // leaving the data folder's file untouched.
            File.Copy(Path.Combine(Data, "mariadb.sql"), script);
            Db.UpdateForCompatibility(script, shop.DatabaseName);
            scriptRunner.RunSqlFile(script, outputFile);
            return shop;
        }

        /// <summary>
        /// Builds an item table in memory. The id column is only marked Unique, yet the generated
        /// script declares it PRIMARY KEY. Name has MaxLength 20 and no nulls, which becomes
        /// nvarchar(20) NOT NULL; note has no length and becomes TEXT; decimal becomes decimal(28,
        /// 10).
        /// </summary>
        private static DataSet ItemSchema()
        {
            var item = new DataTable("item");
            item.Columns.Add("id", typeof(int)).Unique = true;
            DataColumn name = item.Columns.Add("name", typeof(string));
            name.MaxLength = 20;
            name.AllowDBNull = false;
            item.Columns.Add("note", typeof(string));
            item.Columns.Add("price", typeof(decimal));
            var ds = new DataSet();
            ds.Tables.Add(item);
            return ds;
        }

        /// <summary>
        /// Table names in the order the DataSet holds them.
        /// </summary>
        private static string[] Names(DataSet ds) => ds.Tables.Cast<DataTable>().Select(x => x.TableName).ToArray();

        /// <summary>
        /// Boxed values of one column in row order; DBNull stays as DBNull.Value.
        /// </summary>
        internal static object[] Column(DataTable table, string column) => table.Rows.Cast<DataRow>().Select(x => x[column]).ToArray();

        [Fact]
        public void BuildsAndTransformsConnectionStrings()
        {
            // Parts follow a fixed order: provider, data source, initial catalog, user id,
            // password. The null third argument adds no integrated-security part.
            Assert.Equal("provider=mysqlprov;data source=srv;initial catalog=shop;user id=sa;password=pw;",
                Db.BuildConnectionString("mysqlprov", "srv", "shop", null, "sa", "pw"));
            // For SQLite the credentials are dropped and Pooling=False is added.
            Assert.Equal("data source=/d/shop.sqlite;initial catalog=shop;Pooling=False;",
                Db.BuildProviderLessConnectionString("sqlite", "/d/shop.sqlite", "shop", null, "sa", "pw"));
            // The Entity Framework form for SQLite also adds useutf16encoding=True and ignores
            // "SSPI".
            Assert.Equal("data source=/d/shop.sqlite;initial catalog=shop;Pooling=False;useutf16encoding=True;",
                Db.BuildEntityFrameworkProviderConnectionString("sqlite", "/d/shop.sqlite", "shop", "SSPI", null, null));

            // Parsing maps the SqlClient provider to "mssql", lowercases known keys and their
            // values, treats trusted_connection=yes as Windows authentication, and keeps the
            // unknown App part as written at the end.
            var db = new Db("Provider=System.Data.SqlClient;Server=srv;Database=shop;Trusted_Connection=yes;App=tool");
            Assert.Equal("mssql", db.Provider);
            Assert.Equal("system.data.sqlclient", db.ProviderName);
            Assert.True(db.UsesWindowsAuthentication);
            Assert.Equal("provider=mssql;server=srv;database=shop;trusted_connection=yes;App=tool;", db.ConnectionString);
            Assert.Equal("server=srv;database=shop;trusted_connection=yes;App=tool;", db.ProviderLessConnectionString);
            // The master form swaps only the database name.
            Assert.Equal("provider=mssql;server=srv;database=master;trusted_connection=yes;App=tool;", db.MasterConnectionString);
            // The Entity Framework form renames the keys to data source, initial catalog and
            // integrated security, adds MultipleActiveResultSets, and replaces App=tool with
            // App=EntityFramework.
            Assert.Equal("data source=srv;initial catalog=shop;integrated security=yes;MultipleActiveResultSets=True;App=EntityFramework;",
                db.EntityFrameworkProviderConnectionString);
            // The prefix and model name make the three metadata resources; the "/app" argument
            // leaves no trace in the result.
            Assert.Equal("metadata=res://*/Shop.csdl|res://*/Shop.ssdl|res://*/Shop.msl;provider=System.Data.SqlClient;provider connection string=\"server=srv\"",
                Db.BuildEntityFrameworkConnectionString("System.Data.SqlClient", "server=srv", "/app", "res://*/", "Shop"));
        }

        [Fact]
        public void ConnectionStringPartsFollowTheProvider()
        {
            // SQL Server: integrated security only when on (or asked for); SQLite: no credentials; MySQL: no integrated security
            Assert.Equal("data source=srv;initial catalog=shop;user id=sa;",
                Db.BuildProviderLessConnectionString("mssql", "srv", "shop", "false", "sa", null, false));
            Assert.Equal("data source=srv;initial catalog=shop;integrated security=false;",
                Db.BuildProviderLessConnectionString("mssql", "srv", "shop", null, null, null, false, true));
            Assert.Equal("data source=srv;initial catalog=shop;user id=u;",
                Db.BuildProviderLessConnectionString("mysqlprov", "srv", "shop", "true", "u", null, false, true));
            // A connection string with no provider is refused in the constructor.
            Assert.Throws<OleDbHelperException>(() => new Db("data source=srv;database=shop"));

            // a value keeps its own '=' signs; a SQLite database may be named before its data source
            Assert.Equal("a=b", new Db("provider=mysqlprov;server=srv;database=shop;uid=u;pwd=a=b").Password);
            Assert.Equal("/d/shop.sqlite", new Db("provider=sqlite;database=shop;data source=/d/shop.sqlite").ServerAddress);

            // pooling takes yes and no as drivers do
            Assert.True(new Db("provider=mysqlprov;server=srv;database=shop;pooling=no").DisableConnectionPooling);
            Assert.False(new Db("provider=mysqlprov;server=srv;database=shop;pooling=yes").DisableConnectionPooling);
        }

        [Fact]
        public void RunsSql()
        {
            Db db = Sqlite();
            db.CreateDatabase();
            db.ExecuteSql("CREATE TABLE t (id integer, name text)");
            // ExecuteSql returns the affected-row count, 2 here; SQLite's COUNT comes back as a
            // long.
            Assert.Equal(2, db.ExecuteSql("INSERT INTO t VALUES (1, 'a'), (2, 'b')"));
            Assert.Equal(2L, db.ExecuteSqlScalar("SELECT COUNT(*) FROM t"));

            // A reader needs an open connection, so without a persistent one ExecuteReader throws.
            // The connection is opened before reading and closed only after the reader is
            // disposed.
            Assert.Throws<InvalidOperationException>(() => db.ExecuteReader("SELECT name FROM t"));
            db.EstablishPersistentConnection();
            var names = new List<string>();
            using (IDataReader reader = db.ExecuteReader("SELECT name FROM t ORDER BY id"))
            {
                while (reader.Read())
                {
                    names.Add(reader.GetString(0));
                }
            }

            db.ClosePersistentConnection();
            Assert.Equal(new[] { "a", "b" }, names);
            // A SQL error from SQLite reaches the caller as the driver's own SQLiteException.
            Assert.Throws<SQLiteException>(() => db.ExecuteSql("SELECT * FROM missing"));
        }

        [Fact]
        public void RetriesDatabaseErrorsOnly()
        {
            Db db = Sqlite();
            int calls = 0;
            // With 3 retries, calls 1 and 2 throw a SqlException and call 3 succeeds, so the
            // action runs three times.
            db.RetryAction(() =>
            {
                if (++calls < 3)
                {
                    // SqlException has no public constructor; GetUninitializedObject makes an
                    // instance without running one.
                    throw (SqlException)FormatterServices.GetUninitializedObject(typeof(SqlException));
                }
            }, 3, 0, "caption", "message");
            Assert.Equal(3, calls);

            calls = 0;
            // With 0 retries there is a single attempt. The Exception thrown carries the caller's
            // message, and its inner exception reports "after 1 attempt(s)".
            Exception e = Assert.Throws<Exception>(() => db.RetryAction(() =>
            {
                calls++;
                throw (SqlException)FormatterServices.GetUninitializedObject(typeof(SqlException));
            }, 0, 0, "caption", "Could not do it"));
            Assert.Equal(1, calls);
            Assert.Equal("Could not do it", e.Message);
            Assert.Contains("after 1 attempt(s)", e.InnerException.Message);

            calls = 0;
            // An exception that is not a database error is rethrown after the first call, even
            // with 5 retries allowed.
            Assert.Throws<NotSupportedException>(() => db.RetryAction(() =>
            {
                calls++;
                throw new NotSupportedException();
            }, 5, 0, "caption", "message"));
            Assert.Equal(1, calls);
        }

        [Fact]
        public void RunsASqlScriptInGoBatches()
        {
            Db db = Sqlite();
            db.CreateDatabase();
            string output = Path.Combine(_dir, "out.txt");
            db.RunSqlFile(Path.Combine(Data, "shop.sql"), output);
            // The script's result, 2, is written as text to the output file.
            Assert.Equal("2", File.ReadAllText(output));
            Assert.True(db.TableExists("tag"));

            // A script path that does not exist gives an OleDbHelperException whose message starts
            // "File not found".
            Exception e = Assert.Throws<OleDbHelperException>(() => db.RunSqlFile(Path.Combine(_dir, "missing.sql")));
            Assert.StartsWith("File not found", e.Message);
        }

        [Fact]
        public void RunsAMariaDbScriptWithUseAndDelimiters()
        {
            string output = Path.Combine(_dir, "out.txt");
            Db shop = MariaDbShop(out Db runner, output);
            // The script's USE leaves the runner pointing at the shop database.
            Assert.Equal(shop.DatabaseName, runner.DatabaseName);
            Assert.Equal("2", File.ReadAllText(output));
            Assert.True(shop.TableExists("tag"));
            Assert.Equal("pen", shop.ExecuteSqlScalar("SELECT name FROM item WHERE id = 1"));
        }

        [Fact]
        public void ReadsTheSchema()
        {
            Db db = SqliteShop();
            DataSet ds = db.GetSchema();
            Assert.Equal(new[] { "item", "tag" }, Names(ds));
            DataTable item = ds.Tables["item"];
            Assert.Equal("id", item.PrimaryKey.Single().ColumnName);
            // SQLite's integer key comes back auto-incrementing, and name keeps its length 20 and
            // its default "none".
            Assert.True(item.Columns["id"].AutoIncrement);
            Assert.False(item.Columns["name"].AllowDBNull);
            Assert.Equal(20, item.Columns["name"].MaxLength);
            Assert.Equal("none", item.Columns["name"].DefaultValue);
            Assert.True(item.Columns["price"].AllowDBNull);
            // GetColumns lists all four columns in table order. GetColumnType maps SQLite types to
            // long, double and DateTime.
            Assert.Equal(new[] { "id", "name", "price", "added" }, db.GetColumns("item"));
            Assert.Equal(typeof(long), db.GetColumnType("tag", "item_id"));
            Assert.Equal(typeof(double), db.GetColumnType("item", "price"));
            Assert.Equal(typeof(DateTime), db.GetColumnType("item", "added"));
            // GetSchema builds the tables without loading any rows.
            Assert.Equal(0, ds.Tables["tag"].Rows.Count);
        }

        [Fact]
        public void ReadsTheSchemaFromMariaDb()
        {
            DataTable item = MariaDbShop(out _).GetSchema().Tables["item"];
            Assert.Equal("id", item.PrimaryKey.Single().ColumnName);
            Assert.True(item.Columns["id"].AutoIncrement);
            // On MariaDB the key comes back as int and active as bool with default true. The
            // nullable price has DBNull as its default.
            Assert.Equal(typeof(int), item.Columns["id"].DataType);
            Assert.Equal("none", item.Columns["name"].DefaultValue);
            Assert.Equal(typeof(bool), item.Columns["active"].DataType);
            Assert.Equal(true, item.Columns["active"].DefaultValue);
            Assert.True(item.Columns["price"].AllowDBNull);
            Assert.Equal(DBNull.Value, item.Columns["price"].DefaultValue);
        }

        [Fact]
        public void SchemaRejectsAColumnTypeItDoesNotKnow()
        {
            Db db = Sqlite();
            db.CreateDatabase();
            db.ExecuteSql("CREATE TABLE odd (x json)");
            // A column type the schema reader has no mapping for stops it with
            // DatabaseSchemaException, naming the type.
            Exception e = Assert.Throws<DatabaseSchemaException>(() => db.GetSchema());
            Assert.Equal("Unknown DataType: json", e.Message);
        }

        [Fact]
        public void ReadsAllData()
        {
            DataSet ds = SqliteShop().GetDataSet();
            Assert.Equal(new[] { "item", "tag" }, Names(ds));
            Assert.Equal(new object[] { "pen", "ink" }, Column(ds.Tables["item"], "name"));
            Assert.Equal(new object[] { "blue" }, Column(ds.Tables["tag"], "label"));

            Db signed = Sqlite("signed");
            signed.CreateDatabase();
            signed.ExecuteSql("CREATE TABLE change (id integer PRIMARY KEY, delta smallint); INSERT INTO change VALUES (1, -5)");
            // A smallint keeps its sign and comes back as a short.
            Assert.Equal(new object[] { (short)-5 }, Column(signed.GetDataSet().Tables["change"], "delta"));
        }

        [Fact]
        public void ReadsAllDataFromMariaDb()
        {
            DataSet ds = MariaDbShop(out _).GetDataSet();
            Assert.Equal(new[] { "item", "tag" }, Names(ds));
            // The MariaDB prices also come back as doubles.
            Assert.Equal(new object[] { 1.5, 2.25 }, Column(ds.Tables["item"], "price"));
            Assert.Equal(new object[] { "blue" }, Column(ds.Tables["tag"], "label"));
        }

        [Fact]
        public void ListsDatabaseObjectsOnMariaDb()
        {
            Db db = MariaDbShop(out _);
            Assert.Equal(new[] { "count_items" }, db.GetDatabaseProcedures());
            Assert.Equal(new[] { "twice" }, db.GetDatabaseFunctions());
            Assert.Equal(new[] { "tr_item_added" }, db.GetTriggers());
            // Indexes and constraints are named table.name; tag.label appears in both lists.
            Assert.Equal(new[] { "item.ix_item_name", "tag.label" }, db.GetDatabaseIndexes());
            Assert.Equal(new[] { "tag.fk_tag_item", "tag.label" }, db.GetDatabaseConstraints());
        }

        [Fact]
        public void ManagesADatabaseLifecycle()
        {
            Db db = Sqlite();
            Assert.False(db.DatabaseExists());
            db.CreateDatabase();
            Assert.True(db.DatabaseExists());
            Assert.False(db.TableExists("item"));
            // The script ends each statement with Environment.NewLine.
            Assert.Equal("CREATE TABLE item (id int PRIMARY KEY, name nvarchar(20) NOT NULL, note TEXT, price decimal(28, 10));" + Environment.NewLine,
                db.GenerateCreateTablesScript(ItemSchema()));
            db.CreateTables(ItemSchema());
            Assert.True(db.TableExists("item"));
            db.ExecuteSql("INSERT INTO item (id, name) VALUES (1, 'pen'), (2, 'ink')");
            // RemoveData empties the tables but keeps them.
            db.RemoveData();
            Assert.Equal(0L, db.ExecuteSqlScalar("SELECT COUNT(*) FROM item"));
            db.DeleteDatabase();
            Assert.False(db.DatabaseExists());
        }

        [Fact]
        public void ManagesAMariaDbDatabaseLifecycle()
        {
            Db db = MariaDb();
            Assert.False(db.DatabaseExists());
            db.CreateDatabase();
            Assert.True(db.DatabaseExists());
            db.CreateTables(ItemSchema());
            // Upper-case "ITEM" still finds the table, so the name match ignores case here.
            Assert.True(db.TableExists("ITEM"));
            db.ExecuteSql("INSERT INTO item (id, name, price) VALUES (1, 'pen', 1.25)");
            // A MariaDB decimal column comes back as decimal 1.25.
            Assert.Equal(1.25m, db.ExecuteSqlScalar("SELECT price FROM item"));
            db.RemoveData();
            Assert.Equal(0L, db.ExecuteSqlScalar("SELECT COUNT(*) FROM item"));
            db.ExecuteSql("CREATE PROCEDURE old_proc() SELECT 1");
            // old_proc is gone afterwards, so the existing procedures are dropped before
            // procedures.sql adds count_items.
            db.AddStoredProcedures(new List<string> { Path.Combine(Data, "procedures.sql") });
            Assert.Equal(new[] { "count_items" }, db.GetDatabaseProcedures());
            db.DeleteDatabase();
            Assert.False(db.DatabaseExists());

            // a server that refuses the login is no answer that the database is missing
            var refused = new Db($"provider=mysqlprov;server={MariaDbServer};database={db.DatabaseName};uid={MariaDbUser};pwd=wrong")
                { DisplayRetryDialogs = false, NumberOfRetries = 1, WaitRetriesInSeconds = 0 };
            // Any exception passes, as long as DatabaseExists does not return false.
            Assert.ThrowsAny<Exception>(() => refused.DatabaseExists());
        }

        [Fact]
        public void DropsAnyNamedProcedureAndStopsAtOneItMayNotDrop()
        {
            Db db = MariaDb();
            db.CreateDatabase();
            // The backquoted name contains a space, and the empty list still drops it, leaving no
            // procedures.
            db.ExecuteSql("CREATE PROCEDURE `old proc`() SELECT 1");
            db.AddStoredProcedures(new List<string>());
            Assert.Empty(db.GetDatabaseProcedures());

            // a user who may run the database's procedures (and open the server's mysql database) but not drop them
            db.ExecuteSql("CREATE PROCEDURE kept() SELECT 1");
            // Database names start with the 12 characters "oledbhelper_", so this takes the first
            // 8 hex digits of the GUID; for example "ro_" plus 8 hex digits.
            string name = "ro_" + db.DatabaseName.Substring(12, 8);
            // The host part is taken from CURRENT_USER so that the new account matches the host
            // the tests connect from.
            string user = $"'{name}'@'{db.ExecuteSqlScalar("SELECT SUBSTRING_INDEX(CURRENT_USER(), '@', -1)")}'";
            db.ExecuteSql($"CREATE USER {user} IDENTIFIED BY 'ro'; GRANT EXECUTE ON `{db.DatabaseName}`.* TO {user}; GRANT SELECT ON mysql.help_topic TO {user}");
            try
            {
                var limited = new Db($"provider=mysqlprov;server={MariaDbServer};database={db.DatabaseName};uid={name};pwd=ro")
                    { DisplayRetryDialogs = false, NumberOfRetries = 1, WaitRetriesInSeconds = 0 };
                // The call runs on a task with a 60-second bound, so it fails the test instead of
                // hanging. Its exception arrives wrapped in an AggregateException.
                Exception e = Assert.Throws<AggregateException>(() => Task.Run(() => limited.AddStoredProcedures(new List<string>())).Wait(60000));
                Assert.IsType<OleDbHelperException>(e.InnerException);
            }
            finally
            {
                // The account is dropped even when the assertions fail.
                db.ExecuteSql("DROP USER " + user);
            }
        }

        [Fact]
        public void BuildsTSqlForALoginAndItsUser()
        {
            // A quote and a closing bracket in the name show the escaping: quotes are doubled
            // inside string literals, and ']' is doubled inside brackets, giving [o'neil]]].
            var user = new DatabaseUser
            {
                Name = "o'neil]",
                Password = "p'w",
                Roles = new[] { DatabaseServerRoleNames.DataReader },
                Permissions = new[] { DatabaseServerPermissions.Execute }
            };
            Assert.Equal(new[]
            {
                "IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE name = 'o''neil]') CREATE LOGIN [o'neil]]] WITH PASSWORD = N'p''w', DEFAULT_DATABASE=[master], CHECK_EXPIRATION=OFF, CHECK_POLICY=OFF",
                "IF NOT EXISTS (SELECT * FROM sys.database_principals WHERE name = 'o''neil]') AND NOT EXISTS (SELECT * FROM sys.sysusers join sys.syslogins on sysusers.sid = syslogins.sid where syslogins.name = 'o''neil]') CREATE USER [o'neil]]] FOR LOGIN [o'neil]]] WITH DEFAULT_SCHEMA=[dbo]",
                "ALTER USER [o'neil]]] WITH NAME = [o'neil]]], LOGIN = [o'neil]]]",
                "ALTER LOGIN [o'neil]]] ENABLE;",
                "EXEC sp_addrolemember 'db_datareader', 'o''neil]';",
                "grant execute To [o'neil]]];"
            }, DatabaseUserManagementQueryBuilder.GetSqlCommandsToCreateDatabaseServerLoginAndUserIfNotExists(user));

            // A Windows login uses FROM WINDOWS with no password, and takes the given default
            // database.
            var windowsUser = new DatabaseUser { Name = @"DOM\svc", WindowsAuthentication = true, DefaultDatabase = "shop" };
            Assert.EndsWith("CREATE LOGIN [DOM\\svc] FROM WINDOWS WITH DEFAULT_DATABASE=[shop]",
                DatabaseUserManagementQueryBuilder.GetSqlCommandsToCreateDatabaseServerLoginAndUserIfNotExists(windowsUser)[0]);
            // The login is disabled only if it exists; the quote in the name is doubled.
            Assert.Equal("IF EXISTS (SELECT loginname FROM master.dbo.syslogins WHERE name = 'o''neil') ALTER LOGIN [o'neil] DISABLE;",
                DatabaseUserManagementQueryBuilder.GetSqlCommandToDisableDatabaseServerLoginIfExists("o'neil"));
        }

        /// <summary>
        /// Sizes use powers of 1024: 1572864 is 1.5 MB, 3221225472 is 3 GB and 2199023255552 is 2
        /// TB. "fs" keeps two decimals and "fs0" none. 1000 bytes gives 0.98KB, and zero still
        /// shows as KB. Other formats such as "x" and values that are not numbers are formatted as
        /// usual.
        /// </summary>
        [Theory]
        [InlineData("{0:fs}", 1572864L, "1.50MB")]
        [InlineData("{0:fs0}", 3221225472L, "3GB")]
        [InlineData("{0:fs0}", 2199023255552L, "2TB")]
        [InlineData("{0:fs}", 1000L, "0.98KB")]
        [InlineData("{0:fs0}", 0L, "0KB")]
        [InlineData("{0:x}", 255L, "ff")]
        [InlineData("{0:fs}", "big", "big")]
        public void FormatsFileSizes(string format, object value, string expected)
        {
            // Sets the culture so that the decimal point is '.' whatever the machine's settings.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(expected, string.Format(new FileSizeFormatProvider(), format, value));
        }

        [Fact]
        public void WritesDatabaseFileSizesGivenIn8KbPages()
        {
            // Sizes are counted in 8 KB pages: 256 pages make 2048 KB, written as MAXSIZE=2MB, and
            // 8192 pages make 65536 KB, written as FILEGROWTH=64MB.
            var file = new DatabaseFile { Type = "D", Name = "shop", PathFileName = "shop.mdf", MaxSizeIn8KbPages = 256, Growth = 8192 };
            Assert.Equal("(NAME = N'shop', FILENAME = N'shop.mdf', MAXSIZE=2MB, FILEGROWTH=64MB)", file.GetSqlCreate());
        }
    }
}
