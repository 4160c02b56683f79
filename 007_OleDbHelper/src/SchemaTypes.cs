/*
 * Lower-case string keys that name kinds of schema objects, such as procedures, columns, primary
 * keys, indexes and constraints.
 */
namespace OleDbHelper
{
    public class SchemaTypes
    {
        public const string Procedures = "procedures";
        public const string Functions = "functions";
        public const string Triggers = "triggers";
        public const string Columns = "columns";
        public const string PrimaryKeys = "primary_keys";
        public const string Indexes = "indexes";
        public const string Constraints = "constraints";
    }
}
