/*
 * Declares two event handler delegates that share one argument class, which carries a read-only
 * message set at construction.
 */
namespace OleDbHelper
{
    using System;

    public delegate void DisplayMessageEventHandler(object sender, MessageEventArgs e);

    public delegate void LogMessageEventHandler(object sender, MessageEventArgs e);

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
