// Stands in for Enterprise Library 5 Logging's LogEntry: the members part 002 and the text formatter use.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class LogEntry
    {
        private IDictionary<string, object> extendedProperties;

        public TraceEventType Severity { get; set; } = TraceEventType.Information;

        public string Message { get; set; } = string.Empty;

        public ICollection<string> Categories { get; } = new List<string>();

        /// <summary>When the entry was made, in UTC.</summary>
        public DateTime TimeStamp { get; set; } = DateTime.UtcNow;

        /// <summary>Never null: an entry given no properties has an empty dictionary.</summary>
        public IDictionary<string, object> ExtendedProperties
        {
            get { return extendedProperties ?? (extendedProperties = new Dictionary<string, object>()); }
            set { extendedProperties = value; }
        }
    }
}
