/*
 * Lower-case provider keys: OLE DB provider names plus short keys for the MySQL, SQLite and SQL
 * Server clients.
 */
namespace OleDbHelper
{
    public class Providers
    {
        public const string MicrosoftJetOleDb40 = "microsoft.jet.oledb.4.0";
        public const string SQLOLEDB = "sqloledb";
        public const string SybaseAseOleDb = "sybase.aseoledbprovider";

        public const string MySql = "mysqlprov";
        public const string SQLite = "sqlite";
        public const string MsSql = "mssql";
        public const string MicrosoftDataSqlClient = "microsoft.data.sqlclient";   
    }
}
