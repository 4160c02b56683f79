/*
 * Describes a login and database user for DatabaseUserManagementQueryBuilder to create: its name,
 * credentials, default database and schema, roles, and permission clauses.
 */
namespace OleDbHelper
{
    public class DatabaseUser
    {
        public DatabaseUser()
        {
            DefaultSchema = "dbo";
            DefaultDatabase = "master";
            // Empty arrays rather than null let the builder's foreach loops over roles and
            // permissions add nothing instead of failing.
            Roles = new string[] { };
            Permissions = new string[] { };
        }

        // name
        public string Name { get; set; }

        // password
        public string? Password { get; set; }

        // default database
        public string DefaultDatabase { get; set; }

        // default schema
        public string DefaultSchema { get; set; }

        // roles
        public string[] Roles { get; set; }

        // permissions
        public string[] Permissions { get; set; }

        // windows authentication
        public bool WindowsAuthentication { get; set; }
    }
}
