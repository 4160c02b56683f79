/*
 * Exception type for database schema errors, with a parameterless constructor and one that takes a
 * message.
 */
namespace OleDbHelper
{
    using System;

    [Serializable]
    public class DatabaseSchemaException : Exception
    {
        public DatabaseSchemaException()
        {
        }

        public DatabaseSchemaException(string message)
            : base(message)
        {
        }
    }
}
