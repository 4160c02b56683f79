// Stands in for Enterprise Library 5 Logging's trace listeners (Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners):
// the base of custom listeners, and a listener that writes formatted entries to the Event Log
// (under Mono, MONO_EVENTLOG_TYPE=local:<folder> keeps the Event Log in that folder).
using System.Diagnostics;
using Microsoft.Practices.EnterpriseLibrary.Logging.Formatters;

namespace Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners
{
    public abstract class CustomTraceListener : TraceListener
    {
        public ILogFormatter Formatter { get; set; }
    }

    public class FormattedEventLogTraceListener : CustomTraceListener
    {
        private readonly EventLog eventLog;

        public FormattedEventLogTraceListener(string source, string log, string machineName, ILogFormatter formatter)
        {
            eventLog = new EventLog(log, machineName, source);
            Formatter = formatter;
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            string message = data is LogEntry entry && Formatter != null ? Formatter.Format(entry) : data.ToString();
            eventLog.WriteEntry(message, eventType == TraceEventType.Critical || eventType == TraceEventType.Error
                ? EventLogEntryType.Error
                : eventType == TraceEventType.Warning ? EventLogEntryType.Warning : EventLogEntryType.Information, id);
        }

        public override void Write(string message)
        {
            eventLog.WriteEntry(message);
        }

        public override void WriteLine(string message)
        {
            eventLog.WriteEntry(message);
        }
    }
}
