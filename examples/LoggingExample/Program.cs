// Logs the message given on the command line at each level through EntLib5Logging.Log, as App.config sets it up.
// Without a loggingConfiguration (e.g. no LoggingExample.exe.config) only the Error entry is logged, to the Event Log,
// which Mono keeps in the eventlog folder beside this program.
using System;
using System.Collections.Generic;
using System.IO;
using EntLib5Logging;

namespace LoggingExample
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string eventLogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eventlog");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLogFolder);

            string message = string.Join(" ", args);
            Log.Debug(message);
            Log.Info(message);
            Log.Warn(message);
            Log.Error(message, extendedProperties: new Dictionary<string, object> { { "User", Environment.UserName } });
            Console.WriteLine("Event log folder: " + eventLogFolder);
        }
    }

    /// <summary>The formatted debug writer, writing its lines to the console; App.config names it.</summary>
    public class ConsoleWriterTraceListener : FormattedDebugWriterTraceListener
    {
        public override void WriteLine(string message)
        {
            Console.WriteLine(message);
        }
    }
}
