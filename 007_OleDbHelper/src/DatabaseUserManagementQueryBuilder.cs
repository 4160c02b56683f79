/*
 * Builds T-SQL text without running it, either to disable a login or to create a login and a
 * database user with roles and grants. The creation method returns an ordered array: create the
 * login, create the user, point the user at its login, enable the login, then one role statement
 * for each role and one grant for each permission. The create statements check for existence
 * first, so a rerun skips objects that are already there. Names go through EscapeLiteral inside
 * quotes and through EscapeIdentifier inside brackets.
 */
namespace OleDbHelper
{
    using System.Collections.Generic;

    public class DatabaseUserManagementQueryBuilder
    {
        public static string GetSqlCommandToDisableDatabaseServerLoginIfExists(string userName)
        {
            return $"IF EXISTS (SELECT loginname FROM master.dbo.syslogins WHERE name = '{EscapeLiteral(userName)}') ALTER LOGIN [{EscapeIdentifier(userName)}] DISABLE;";
        }

        public static string[] GetSqlCommandsToCreateDatabaseServerLoginAndUserIfNotExists(
            DatabaseUser databaseUser)
        {
            // The order matters because CREATE USER ... FOR LOGIN needs the login, and ALTER USER
            // and the role statements need the user.
            var queryCommands = new List<string>
            {
                GetSqlCommandToCreateDatabaseServerLoginIfNotExists(databaseUser),
                GetSqlCommandToCreateDatabaseUserIfNotExists(databaseUser),
                GetSqlCommandToMapDatabaseServerUserToDatabase(databaseUser.Name),
                GetSqlCommandToEnableUser(databaseUser.Name)
            };

            foreach (var role in databaseUser.Roles)
            {
                queryCommands.Add(GetSqlCommandToAddUserToRole(databaseUser.Name, role));
            }

            foreach (var permission in databaseUser.Permissions)
            {
                queryCommands.Add(GetSqlCommandToGrantPermissionToUser(databaseUser.Name, permission));
            }

            return queryCommands.ToArray();
        }

        private static string GetSqlCommandToCreateDatabaseServerLoginIfNotExists(DatabaseUser databaseUser)
        {
            // A Windows login gets FROM WINDOWS WITH DEFAULT_DATABASE and no password or policy
            // options. A SQL login gets an N'' password and has expiration and policy checks off.
            // For example, the name a'b is matched as 'a''b'.
            return
                $"IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE name = '{EscapeLiteral(databaseUser.Name)}') CREATE LOGIN [{EscapeIdentifier(databaseUser.Name)}] " +
                $"{(databaseUser.WindowsAuthentication ? "FROM WINDOWS WITH" : $"WITH PASSWORD = N'{EscapeLiteral(databaseUser.Password)}',")} DEFAULT_DATABASE=[{EscapeIdentifier(databaseUser.DefaultDatabase)}]" +
                $"{(databaseUser.WindowsAuthentication ? string.Empty : ", CHECK_EXPIRATION=OFF, CHECK_POLICY=OFF")}";
        }

        private static string GetSqlCommandToCreateDatabaseUserIfNotExists(DatabaseUser databaseUser)
        {
            // Creation is skipped if a database principal has this name, or if some user is
            // already mapped to a login with this name under another user name.
            return
                $"IF NOT EXISTS (SELECT * FROM sys.database_principals WHERE name = '{EscapeLiteral(databaseUser.Name)}') AND NOT EXISTS (SELECT * FROM sys.sysusers join sys.syslogins on sysusers.sid = syslogins.sid where syslogins.name = '{EscapeLiteral(databaseUser.Name)}') CREATE USER [{EscapeIdentifier(databaseUser.Name)}] FOR LOGIN [{EscapeIdentifier(databaseUser.Name)}] WITH DEFAULT_SCHEMA=[{EscapeIdentifier(databaseUser.DefaultSchema)}]";
        }

        private static string GetSqlCommandToMapDatabaseServerUserToDatabase(string userName)
        {
            // Sets the user's login to the login of the same name. This runs even when CREATE USER
            // was skipped.
            return $"ALTER USER [{EscapeIdentifier(userName)}] WITH NAME = [{EscapeIdentifier(userName)}], LOGIN = [{EscapeIdentifier(userName)}]";
        }

        private static string GetSqlCommandToAddUserToRole(string userName, string roleName)
        {
            return $"EXEC sp_addrolemember '{EscapeLiteral(roleName)}', '{EscapeLiteral(userName)}';";
        }

        private static string GetSqlCommandToGrantPermissionToUser(string userName, string permission)
        {
            // The permission is inserted as written, so it must be a complete clause such as
            // SELECT ON SCHEMA::dbo.
            return $"grant {permission} To [{EscapeIdentifier(userName)}];";
        }

        private static string GetSqlCommandToEnableUser(string userName)
        {
            return $"ALTER LOGIN [{EscapeIdentifier(userName)}] ENABLE;";
        }

        private static string EscapeLiteral(string value)
        {
            // Doubles single quotes so the value fits inside '...', for example O'Neil becomes
            // O''Neil. A null value stays null, and interpolation renders it as empty text.
            return value?.Replace("'", "''");
        }

        private static string EscapeIdentifier(string value)
        {
            // Doubles closing brackets for [...] names, so a]b becomes [a]]b]. A null value stays
            // null.
            return value?.Replace("]", "]]");
        }
    }
}
