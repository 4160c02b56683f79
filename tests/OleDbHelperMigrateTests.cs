/*
 * Tests backup, restore, move, the MySQL command-line tools, Migrate and App.config writing. They
 * run against SQLite files and MariaDB databases made by an OleDbHelperTests instance, which drops
 * every tracked database and its temp folder on Dispose. ShopUpdater is the plug-in Migrate loads
 * from the assembly given in MigrateOptions.DatabaseUpdateAssembly, and Options points that at
 * this test assembly unless told otherwise. The migrate tests expect Migrate to return 0, copy
 * schema and rows into the destination, and remove the source database. When the updater cannot be
 * loaded, the source must stay and the destination must not be created.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using OleDbHelper;
using Xunit;
using Db = OleDbHelper.OleDbHelper;

namespace Tests
{
    // The caller's side of Migrate: the smallest updater plug-in, found in this assembly by its interface's name.
    public class ShopUpdater : IDatabaseUpdater
    {
        /// <summary>
        /// The bool argument is accepted and ignored; the updater keeps no state.
        /// </summary>
        public ShopUpdater(bool detailedLogging)
        {
        }

        public void BeforeUpdate(Db source)
        {
        }

        // commits the rows read so far and clears them from the data set: Migrate reads on until no rows are left
        public void UpdateAndCommitData(Db source, Db destination, DataSet destinationSchema, DataSet dataSet)
        {
            destination.CommitData(destinationSchema, dataSet);
            // Clearing after the commit keeps the next chunk from committing the same rows again.
            dataSet.Clear();
        }

        public void BeforeApplyConstraints(Db destination)
        {
        }

        public void OnUpdated(Db db)
        {
        }

        /// <summary>
        /// Answering false to both skip questions makes the migrate tests exercise the full path,
        /// and they check the rows that arrive.
        /// </summary>
        public bool CanSkipDataMigration(Db db) => false;

        public bool CanSkipStoredProcedureUpdate(Db db) => false;
    }

    // Backup, restore, move, MySQL client tools, migrate and App.config jobs of part 007, on the databases of OleDbHelperTests
    public class OleDbHelperMigrateTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temp folder and database list, because xUnit makes a new
        /// instance per test.
        /// </summary>
        private readonly OleDbHelperTests _databases = new OleDbHelperTests();

        public void Dispose() => _databases.Dispose();

        /// <summary>
        /// Files go into the fixture's folder, so they are removed with it on Dispose.
        /// </summary>
        private string TempFile(string name) => Path.Combine(_databases.Dir, name);

        /// <summary>
        /// Reads every row of the item table and returns its name values in row order.
        /// </summary>
        private static object[] Names(Db db) => OleDbHelperTests.Column(db.GetDataSet().Tables["item"], "name");

        [Fact]
        public void BacksUpListsAndMovesASqliteDatabase()
        {
            Db shop = _databases.SqliteShop();
            // A SQLite database reports exactly one file, and its path is the data source, which
            // the helper exposes as ServerAddress.
            DatabaseFile file = Assert.Single(shop.GetDatabaseFiles());
            Assert.Equal(shop.ServerAddress, file.PathFileName);
            Assert.True(shop.DatabaseFileExists(file.PathFileName));
            Assert.True(shop.DatabaseFolderExists(_databases.Dir));
            Assert.False(shop.DatabaseFileExists(TempFile("missing.sqlite")));

            string backup = shop.BackupDatabase(TempFile("shop.bak"));
            Assert.True(File.Exists(backup));
            // Without a path, the backup is written next to the database file under a name that
            // starts with the file name and a dot; only that prefix is fixed.
            Assert.StartsWith(Path.Combine(_databases.Dir, "shop.sqlite."), shop.BackupDatabase());

            Db moved = _databases.Sqlite("moved");
            // After the move the source no longer exists and its rows are in the target.
            shop.MoveDatabase(moved);
            Assert.False(shop.DatabaseExists());
            Assert.Equal(new object[] { "pen", "ink" }, Names(moved));
        }

        [Fact]
        public void BacksUpRestoresAndMovesAMariaDbDatabase()
        {
            Db shop = _databases.MariaDbShop(out _);
            // A MariaDB database has no files of its own to report.
            Assert.Empty(shop.GetDatabaseFiles());
            string backup = shop.BackupDatabase(TempFile("shop.sql"));
            // The tag rows are emptied first, so a count of 1 after the restore proves the restore
            // brought them back; the procedure list shows that routines come back too.
            shop.ExecuteSql("DELETE FROM tag");

            shop.RestoreDatabase(new[] { backup });
            Assert.Equal(1L, shop.ExecuteSqlScalar("SELECT COUNT(*) FROM tag"));
            Assert.Equal(new[] { "count_items" }, shop.GetDatabaseProcedures());

            Db moved = _databases.MariaDb();
            shop.MoveDatabase(moved);
            Assert.False(shop.DatabaseExists());
            Assert.Equal(new object[] { "pen", "ink" }, Names(moved));
        }

        [Fact]
        public void MySqlUtilitiesDumpRestoreRunAFileAndExportTheSchema()
        {
            Db shop = _databases.MariaDbShop(out _);
            // The tools take the same server, login and database name that the helper parsed from
            // its connection string.
            var tools = new MySqlUtilities
            {
                ServerAddress = shop.ServerAddress, Username = shop.UserName, Password = shop.Password, DatabaseName = shop.DatabaseName
            };
            string schema = TempFile("schema.sql"), dump = TempFile("dump.sql"), insert = TempFile("insert.sql");
            tools.ExportSchema(schema);
            Assert.Contains("CREATE TABLE `item`", File.ReadAllText(schema));
            // The schema export holds table definitions but no data.
            Assert.DoesNotContain("INSERT INTO", File.ReadAllText(schema));
            tools.BackupDatabase(dump);

            Db copy = _databases.MariaDb();
            // The same tool object, now naming the empty second database, restores the dump there;
            // the trigger listed afterwards shows that triggers travel in the dump.
            tools.DatabaseName = copy.DatabaseName;
            tools.RestoreDatabase(dump, false);
            File.WriteAllText(insert, "INSERT INTO item (name) VALUES ('nib');");
            // RunSqlFile adds a third row on top of the two restored ones.
            tools.RunSqlFile(insert);
            Assert.Equal(new object[] { "pen", "ink", "nib" }, Names(copy));
            Assert.Equal(new[] { "tr_item_added" }, copy.GetTriggers());
        }

        /// <summary>
        /// The helper that runs Migrate has no connection string of its own; both databases come
        /// from the options. One retry, no wait and no dialogs make failures surface at once.
        /// </summary>
        private static Db Migrator() => new Db { DisplayRetryDialogs = false, NumberOfRetries = 1, WaitRetriesInSeconds = 0 };

        /// <summary>
        /// A null updater means this test assembly, where ShopUpdater is found; the tests pass a
        /// file name or another assembly to make the lookup fail.
        /// </summary>
        private static MigrateOptions Options(Db source, Db destination, string updater = null) => new MigrateOptions
        {
            SourceDatabaseConnectionString = source.ConnectionString,
            DestinationDatabaseConnectionString = destination.ConnectionString,
            DatabaseUpdateAssembly = updater ?? typeof(ShopUpdater).Assembly.Location
        };

        [Fact]
        public void MigratesASqliteDatabaseThroughTheCallersUpdater()
        {
            Db source = _databases.SqliteShop();
            Db destination = _databases.Sqlite("migrated");
            MigrateOptions options = Options(source, destination);
            File.WriteAllText(TempFile("first.sql"), "CREATE INDEX ix_first ON item (name)");
            File.WriteAllText(TempFile("second.sql"), "CREATE INDEX ix_second ON item (price)");
            // Two script paths joined by ";;"; the test expects both indexes to exist afterwards,
            // so each path is run.
            options.DatabaseConstraintsCreationScript = TempFile("first.sql") + ";;" + TempFile("second.sql");
            Assert.Equal(0, Migrator().Migrate(options));

            // A successful migration removes the source database.
            Assert.False(source.DatabaseExists());
            Assert.Equal(2L, destination.ExecuteSqlScalar("SELECT COUNT(*) FROM sqlite_master WHERE name IN ('ix_first', 'ix_second')"));
            Assert.Equal(new object[] { "pen", "ink" }, Names(destination));
            // SQLite returns the two prices as doubles: 1.5 and 2.25.
            Assert.Equal(new object[] { 1.5, 2.25 }, OleDbHelperTests.Column(destination.GetDataSet().Tables["item"], "price"));
            DataTable item = destination.GetSchema().Tables["item"];
            // The primary key and the NOT NULL on name survive the copy.
            Assert.Equal("id", item.PrimaryKey[0].ColumnName);
            Assert.False(item.Columns["name"].AllowDBNull);
        }

        [Fact]
        public void MigratesInChunksByADateKey()
        {
            // SQLite with a key named with a space, MariaDB: rows read one at a time, each next read after the last key read
            void Migrate(Db source, Db destination, string key)
            {
                // Only the source is created here; the destination is left to Migrate.
                source.CreateDatabase();
                source.ExecuteSql($"CREATE TABLE log ({key} datetime PRIMARY KEY, msg varchar(10)); " +
                    "INSERT INTO log VALUES ('2020-01-02 03:04:05', 'a'), ('2020-01-10 00:00:00', 'b'), ('2020-02-01 00:00:00', 'c')");
                MigrateOptions options = Options(source, destination);
                // One row per read turns the three rows into three separate chunks, each committed
                // and cleared by ShopUpdater.
                options.MaxRowsPerRead = 1;
                Assert.Equal(0, Migrator().Migrate(options));
                // The messages must arrive once each, in key order.
                Assert.Equal(new object[] { "a", "b", "c" }, OleDbHelperTests.Column(destination.GetDataSet().Tables["log"], "msg"));
            }

            // The brackets keep the space inside the SQLite column name; MariaDB gets a plain
            // name.
            Migrate(_databases.Sqlite(), _databases.Sqlite("migrated"), "[logged at]");
            Migrate(_databases.MariaDb(), _databases.MariaDb(), "logged");
        }

        [Fact]
        public void MigrateNeedsTheUpdaterAssemblyAndClass()
        {
            Db source = _databases.SqliteShop();
            Db destination = _databases.Sqlite("migrated");
            // A path that does not exist is rejected before any database work, with a message that
            // starts "File not found: ".
            Exception e = Assert.Throws<OleDbHelperException>(() => Migrator().Migrate(Options(source, destination, "NoUpdater.dll")));
            Assert.StartsWith("File not found: ", e.Message);

            // The helper's own assembly contains no IDatabaseUpdater implementation, so the class
            // lookup fails.
            e = Assert.Throws<OleDbHelperException>(() => Migrator().Migrate(Options(source, destination, typeof(Db).Assembly.Location)));
            Assert.StartsWith("Could not find class that inherits from IDatabaseUpdater", e.Message);
            // Neither failure touches the databases: the source is still there and no destination
            // was created.
            Assert.True(source.DatabaseExists());
            Assert.False(destination.DatabaseExists());
        }

        [Fact]
        public void MigrateNeedsAProviderInTheConnectionString()
        {
            // The connection string has no provider= part, so Migrate throws before it uses any
            // database.
            var options = new MigrateOptions { SourceDatabaseConnectionString = "data source=/tmp/shop.sqlite;database=shop" };
            Exception e = Assert.Throws<OleDbHelperException>(() => Migrator().Migrate(options));
            Assert.Equal("Provider not specified in connection string", e.Message);
        }

        [Fact]
        public void GrantPermissionKnowsItsAccountTypesOnly()
        {
            // An account type it does not know is refused with its name in the message, before
            // anything is granted.
            Exception e = Assert.Throws<OleDbHelperException>(() => _databases.Sqlite().GrantPermission("guest", null, "u"));
            Assert.Equal("Unknown account type: guest", e.Message);
        }

        [Fact]
        public void WritesConnectionStringsIntoTheAppConfig()
        {
            // the app's config file (under the test runner: Tests.dll.config), read back as a next run of the app would
            string config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // The file text is kept so that the finally block can put it back even when an
            // assertion fails.
            string original = File.ReadAllText(config);
            // OpenExeConfiguration rereads the file on each call, so every check sees what was
            // saved, not a cached section.
            ConnectionStringSettings Setting(string name) =>
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings[name];
            try
            {
                Db shop = _databases.Sqlite();
                shop.ConfigureConnectionString("Shop");
                // The named entry gets the provider-less string, and the provider goes into its
                // own attribute.
                Assert.Equal(shop.ProviderLessConnectionString, Setting("Shop").ConnectionString);
                Assert.Equal(shop.ProviderName, Setting("Shop").ProviderName);

                // PrepareEntityFramework returns the entity string and also saves it under the
                // first name with the EntityClient provider. The full connection string is stored
                // under "Connection String".
                string entities = shop.PrepareEntityFramework("ShopEntities", "Shop");
                Assert.StartsWith("metadata=res://*/Shop.csdl|", entities);
                Assert.Equal(entities, Setting("ShopEntities").ConnectionString);
                Assert.Equal("System.Data.EntityClient", Setting("ShopEntities").ProviderName);
                Assert.Equal(shop.ConnectionString, Setting("Connection String").ConnectionString);
            }
            finally
            {
                File.WriteAllText(config, original);
                // Dropping the cached section makes later ConfigurationManager reads in this
                // process see the restored file.
                ConfigurationManager.RefreshSection("connectionStrings");
            }
        }
    }
}
