/*
 * Exception type of the OleDbHelper namespace that carries only a message.
 */
namespace OleDbHelper
{
    using System;

    [Serializable]
    public class OleDbHelperException : Exception
    {
        public OleDbHelperException(string message)
            : base(message)
        {
        }
    }
}
