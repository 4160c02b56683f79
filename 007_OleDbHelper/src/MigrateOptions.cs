namespace OleDbHelper
{
    /// <summary>
    ///     Options for migrate function
    /// </summary>    
    public class MigrateOptions
    {
        public MigrateOptions()
        {
            MaxRowsPerRead = 250000;
            BackupDatabase = true;
        }

        // source database connection string
        public string SourceDatabaseConnectionString { get; set; }

        // Impersonation user
        public string SourceImpersonateUserDomain { get; set; }
        public string SourceImpersonateUserName { get; set; }
        public string SourceImpersonateUserPassword { get; set; }

        // destination database connection string
        public string DestinationDatabaseConnectionString { get; set; }

        /// <summary>
        /// Set file permission 
        /// </summary>
        public bool GrantPermissionsOnDatabaseFiles { get; set; }

        /// <summary>
        /// Use "winsrv" to specify service account, or 'ACL' to use access control list to apply permissions
        /// </summary>
        public string GrantPermission { get; set; }

        /// <summary>
        /// User Domain of user that builds the database
        /// </summary>
        public string GrantPermissionUserDomain { get; set; }

        /// <summary>
        /// UserName of user that builds the database
        /// </summary>
        public string GrantPermissionUserName { get; set; }

        /// <summary>
        /// Application pool user or Windows User Name to add to ACL
        /// </summary>
        public string ServiceUserName { get; set; }

        // Impersonation user
        public string DestinationImpersonateUserDomain { get; set; }
        public string DestinationImpersonateUserName { get; set; }
        public string DestinationImpersonateUserPassword { get; set; }

        // verify database exists connection string only without doing update
        public bool VerifyDatabaseExistsOnly { get; set; }

        // verify database connection string only without doing update
        public bool VerifyConnectionOnly { get; set; }

        // run sql script only
        public bool RunSqlScriptOnly { get; set; }

        // execute sql only
        public bool ExecuteSqlOnly { get; set; }

        // sql command to execute
        public string ExecuteSql { get; set; }

        // sql script to execute, can be file name or actual SQL
        public string SqlScript { get; set; }

        // sql script output file
        public string SqlScriptOutputFile { get; set; }

        // execute output file
        public string ExecuteSqlOutputFile { get; set; }

        // invokes the before update event method only
        public bool InvokeBeforeUpdateMethodOnly { get; set; }

        // Indicates if the database should be deleted or not
        public bool DeleteDatabase { get; set; }

        // max rows per read
        public int MaxRowsPerRead { get; set; }

        // Auto-shrinking indicates whether or not all files for the database can be periodically shrunk. 
        public bool AutoShrink { get; set; }

        // Set to false for high usage databases      
        public bool AutoClose { get; set; }

        // Delete rows before attempting to read from source
        public bool DeleteDestinationRowsBeforeInsert { get; set; }

        // True to use the creation script files to create database
        public bool UseCreationScript { get; set; }

        // database creation script files
        public string[] DatabaseCreationScriptFiles { get; set; }

        // database constraints creation script 
        public string DatabaseConstraintsCreationScript { get; set; }

        // database default data script
        public string DatabaseDefaultDataScript { get; set; }

        // database stored procedure creation script
        public string DatabaseStoredProcedureFiles { get; set; }

        // database index creation script
        public string DatabaseIndexFiles { get; set; }

        // dataase update assembly file name
        public string DatabaseUpdateAssembly { get; set; }

        public string DatabaseCollation { get; set; }

        // database update class name (including namespace)
        // for example MyApp.Updates.Database.UpdateDatabase
        public string DatabaseUpdateClassName { get; set; }

        public bool BackupDatabase { get; set; }
    }
}
