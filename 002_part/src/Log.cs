/*
 * Wraps Enterprise Library logging in a static facade: each public method picks a severity and a
 * category, then funnels into Write, which builds one LogEntry and hands it to the LogWriter held
 * by LogLoader.Instance. Debug, Info and Error fall back to their level name as category, while
 * Warn always uses "Warning".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace EntLib5Logging
{
    public static class Log
    {
        public static void Debug(string message, string category = null)
        {
            // Only null gets the default, so an empty string is kept as the category.
            if (category == null)
            {
                category = "Debug";
            }
            Write(message, category, TraceEventType.Verbose);
        }

        public static void Info(string message, string category = null)
        {
            if (category == null)
            {
                category = "Information";
            }
            Write(message, category, TraceEventType.Information);
        }

        public static void Warn(string message)
        {
            Write(message, "Warning", TraceEventType.Warning);
        }

        public static void Error(Exception ex, IDictionary<string, object> extendedProperties = null)
        {
            // ToString includes the exception type, message and stack trace.
            Error(ex.ToString(), category: null, extendedProperties: extendedProperties);
        }

        public static void Error(string message, string category = null, IDictionary<string, object> extendedProperties = null)
        {
            if (category == null)
            {
                category = "Error";
            }
            Write(message, category, TraceEventType.Error, extendedProperties);
        }

        private static void Write(
            string message, string category, TraceEventType severity, IDictionary<string, object> extendedProperties = null)
        {
            var logEntry = new LogEntry()
            {
                Severity = severity, 
                Message = message,
                ExtendedProperties = extendedProperties
            };
            // Each entry carries exactly one category, the one chosen by the caller or its
            // default.
            logEntry.Categories.Add(category);
            LogLoader.Instance.LogWriter.Write(logEntry);
        }
    }
}
