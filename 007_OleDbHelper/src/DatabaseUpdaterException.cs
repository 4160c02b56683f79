/*
 * Exception type for database update errors, with a parameterless constructor and one that takes a
 * message.
 */
namespace OleDbHelper
{
    using System;

    [Serializable]
    public class DatabaseUpdaterException : Exception
    {
        public DatabaseUpdaterException()
        {
        }

        public DatabaseUpdaterException(string message)
            : base(message)
        {
        }
    }
}
