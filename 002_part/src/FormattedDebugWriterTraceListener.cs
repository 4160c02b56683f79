/*
 * Turns traced log data into text: a LogEntry goes through the configured formatter, and any other
 * data, or an entry with no formatter, uses its own string form, and the result is passed to
 * WriteLine.
 */
using System.Diagnostics;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.EnterpriseLibrary.Logging.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners;

namespace EntLib5Logging
{
    /// <summary>
    /// Lets configuration declare this listener as a custom trace listener.
    /// </summary>
    [ConfigurationElementType(typeof (CustomTraceListenerData))]
    public class FormattedDebugWriterTraceListener : CustomTraceListener
    {
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            object data)
        {
            // Formatter is null when no formatter is configured.
            if (data is LogEntry logEntry && Formatter != null)
            {
                WriteLine(Formatter.Format(logEntry));
            }
            else
            {
                WriteLine(data.ToString());
            }
        }

        public override void Write(string message)
        {
            // Do Nothing
        }

        public override void WriteLine(string message)
        {
            // Do Nothing
        }
    }
}
