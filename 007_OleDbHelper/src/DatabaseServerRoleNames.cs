/*
 * Constant names of SQL Server fixed database roles, which can be put in DatabaseUser.Roles so
 * that sp_addrolemember is called with them.
 */
namespace OleDbHelper
{
    public class DatabaseServerRoleNames
    {
        public const string DataReader = "db_datareader";
        public const string DataWriter = "db_datawriter";
        public const string DataDefinitionLanguageAdmin = "db_ddladmin";
        public const string DataOwner = "db_owner";
    }
}
