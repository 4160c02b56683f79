// Stands in for Enterprise Library 5 Logging's LogWriter, LogSource and Logger: an entry passes the filters,
// then goes to the log source of each of its categories (or to the not-processed source when none matches)
// and to the all-events source; each source hands it to its trace listeners, each listener once per entry.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Logging.Filters;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class LogWriter
    {
        private readonly List<ILogFilter> filters;
        private readonly IDictionary<string, LogSource> traceSources;
        private readonly LogSource notProcessedTraceSource;
        private readonly LogSource allEventsTraceSource;
        private readonly string defaultCategory;

        /// <remarks>
        ///     Reporting logging failures and unmatched categories to <paramref name="errorsTraceSource"/>, and activity
        ///     tracing, are not part of this replacement (part 002 turns the last two off).
        /// </remarks>
        public LogWriter(IEnumerable<ILogFilter> filters, IDictionary<string, LogSource> traceSources,
            LogSource errorsTraceSource, LogSource notProcessedTraceSource, LogSource allEventsTraceSource,
            string defaultCategory, bool tracingEnabled, bool logWarningsWhenNoCategoriesMatch)
        {
            this.filters = filters.ToList();
            this.traceSources = traceSources;
            this.notProcessedTraceSource = notProcessedTraceSource;
            this.allEventsTraceSource = allEventsTraceSource;
            this.defaultCategory = defaultCategory;
        }

        public void Write(LogEntry log)
        {
            if (log.Categories.Count == 0)
            {
                log.Categories.Add(defaultCategory);
            }
            if (!filters.All(filter => filter.Filter(log)))
            {
                return;
            }

            var sources = new List<LogSource>();
            foreach (string category in log.Categories)
            {
                if (traceSources.TryGetValue(category, out LogSource source))
                {
                    sources.Add(source);
                }
            }
            if (sources.Count == 0)
            {
                sources.Add(notProcessedTraceSource);
            }
            sources.Add(allEventsTraceSource);

            var reached = new HashSet<TraceListener>();
            foreach (LogSource source in sources)
            {
                source.TraceData(log, reached);
            }
        }
    }

    public class LogSource
    {
        public LogSource(string name)
            : this(name, new TraceListener[0], SourceLevels.All, true)
        {
        }

        public LogSource(string name, IEnumerable<TraceListener> traceListeners, SourceLevels level, bool autoFlush)
        {
            Name = name;
            listeners = traceListeners.ToList();
            this.level = level;
            this.autoFlush = autoFlush;
        }

        private readonly List<TraceListener> listeners;
        private readonly SourceLevels level;
        private readonly bool autoFlush;

        public string Name { get; }

        /// <summary>Hands the entry to each listener not in <paramref name="reached"/> if its severity is within the level.</summary>
        internal void TraceData(LogEntry logEntry, HashSet<TraceListener> reached)
        {
            if (((int)level & (int)logEntry.Severity) == 0)
            {
                return;
            }
            foreach (TraceListener listener in listeners.Where(reached.Add))
            {
                // Every listener gets event id 0 here, whereas Enterprise Library passes the
                // entry's EventId.
                listener.TraceData(new TraceEventCache(), Name, logEntry.Severity, 0, logEntry);
                if (autoFlush)
                {
                    listener.Flush();
                }
            }
        }
    }

    /// <summary>
    /// This Logger only holds the writer; Enterprise Library's Logger also has the static Write
    /// methods.
    /// </summary>
    public static class Logger
    {
        private static LogWriter writer;

        public static void SetLogWriter(LogWriter logWriter, bool throwIfSet = true)
        {
            if (throwIfSet && writer != null)
            {
                throw new InvalidOperationException("The log writer is already set.");
            }
            writer = logWriter;
        }
    }
}
