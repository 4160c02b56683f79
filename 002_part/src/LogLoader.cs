using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.EnterpriseLibrary.Logging.Filters;
using Microsoft.Practices.EnterpriseLibrary.Logging.Formatters;
using Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners;

namespace EntLib5Logging
{
    public class LogLoader
    {
        /// <summary>
        /// Falls back to the event-log writer only on InvalidOperationException; other failures
        /// escape the static initializer of Instance.
        /// </summary>
        private LogLoader()
        {
            try
            {
                // The configuration source is disposed once the writer is built; the writer is
                // used after that.
                using (IConfigurationSource configurationSource = ConfigurationSourceFactory.Create())
                {
                    var logWriterFactory = new LogWriterFactory(configurationSource);
                    LogWriter = logWriterFactory.Create();
                }
                // With false, an already set writer is replaced instead of throwing.
                Logger.SetLogWriter(LogWriter, false);
            }
            catch (InvalidOperationException)
            {
                // The configuration file doesn't exist or doesn't specify the logging settings
                ConfigureDefaultLogWriter();
            }
        }

        /// <summary>
        ///     Gets the instance.
        /// </summary>
        public static LogLoader Instance { get; } = new LogLoader();

        /// <summary>
        ///     Gets the log writer.
        /// </summary>
        /// <value>The log writer.</value>
        public LogWriter LogWriter { get; private set; }

        /// <summary>
        ///     Configures the default log writer.
        ///     This will log errors to the windows event log.
        /// </summary>
        private void ConfigureDefaultLogWriter()
        {
            // Configure the formatter for the event log listener
            var formatter = new TextFormatter(
                "Timestamp: {timestamp(local)}{newline}Category: {category}{newline}Message: {message}{newline}Extended Properties: {dictionary({key} - {value}{newline})}");
            const string eventSource = "Enterprise Library Logging";
            const string eventLog = "Application";
            var eventLogListener = new FormattedEventLogTraceListener(eventSource, eventLog, ".", formatter);
            // This source is passed below as the all-events source, so every entry that passes the
            // filter reaches the event log.
            var errorSource = new LogSource("Error", new[] {eventLogListener}, System.Diagnostics.SourceLevels.All, autoFlush: true);
            // No listeners: unprocessed entries and logging errors go nowhere.
            var notProcessedSource = new LogSource("Empty");
            var traceSources = new Dictionary<string, LogSource> {{"Error", errorSource}};
            // Only the Error category passes; entries in the default Information category are
            // dropped.
            var onlyErrorsFilter = new CategoryFilter("Only Errors", new List<string> {"Error"}, CategoryFilterMode.DenyAllExceptAllowed);
            var filters = new List<ILogFilter> {onlyErrorsFilter};
            LogWriter = new LogWriter(filters, traceSources, errorSource, notProcessedSource, notProcessedSource, "Information", false, false);

            try
            {
                // The writer is already built, so a failed check or create leaves logging
                // configured.
                if (!EventLog.SourceExists(eventSource) || !EventLog.Exists(eventLog))
                {
                    EventLog.CreateEventSource(eventSource, eventLog);
                }
            }
            catch (System.Security.SecurityException)
            {
                // Only an administrator may look for or create the event source; logging goes on without it
            }
            Logger.SetLogWriter(LogWriter, false);
        }
    }
}
