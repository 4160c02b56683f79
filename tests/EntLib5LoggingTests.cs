/*
 * Checks the Log methods of EntLib5Logging end to end under two configuration files. With a
 * logging section, entries reach a RecordingListener, formatted by level, category and extended
 * properties. Without one, errors are written to the Event Log, which Mono keeps in a temporary
 * folder. Each job runs in its own AppDomain and hands back its result through SetData, which is
 * read with GetData before the domain is unloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EntLib5Logging;
using Xunit;

namespace Tests
{
    // LogLoader reads the configuration file once per AppDomain, so each logging job runs in a new AppDomain
    // whose configuration file is one of tests/data/002.
    public class EntLib5LoggingTests
    {
        private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "002");

        /// <summary>The configured listener: FormattedDebugWriterTraceListener, keeping the lines it writes.</summary>
        public class RecordingListener : FormattedDebugWriterTraceListener
        {
            /// <summary>
            /// The list is static, so each AppDomain has its own copy. The job therefore copies it
            /// to an array through SetData, because the list itself stays in the job's domain.
            /// </summary>
            public static readonly List<string> Lines = new List<string>();

            public override void WriteLine(string message)
            {
                Lines.Add(message);
            }
        }

        private static object RunInAppDomain(string configFile, CrossAppDomainDelegate job)
        {
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile };
            AppDomain domain = AppDomain.CreateDomain("EntLib5Logging", null, setup);
            try
            {
                domain.DoCallBack(job);
                return domain.GetData("result");
            }
            finally
            {
                // Unloading in finally drops the domain and its logging state even when the job
                // throws.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void ConfiguredWriterFormatsEachLevelForTheListenersOfItsCategory()
        {
            var lines = (string[])RunInAppDomain(Path.Combine(Data, "logging.config"), () =>
            {
                Log.Debug("starting");
                Log.Info("ready");
                Log.Warn("disk 90% full");
                Log.Error("disk full", extendedProperties: new Dictionary<string, object> { { "Drive", "C" }, { "Free", 0 } });
                Log.Info("no source", "Audit");
                AppDomain.CurrentDomain.SetData("result", RecordingListener.Lines.ToArray());
            });

            // Five calls give four lines. Debug is logged at Verbose severity under category
            // Debug, and the Info entry in category Audit reaches no RecordingListener. Each line
            // is severity|category|message| followed by key=value; for each extended property.
            Assert.Equal(new[]
            {
                "Verbose|Debug|starting|",
                "Information|Information|ready|",
                "Warning|Warning|disk 90% full|",
                "Error|Error|disk full|Drive=C;Free=0;"
            }, lines);
        }

        [Fact]
        public void WithoutLoggingConfigurationErrorsGoToTheEventLog()
        {
            string folder = Path.Combine(Path.GetTempPath(), "entlib5logging-" + Guid.NewGuid().ToString("N"));
            string eventLogType = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            // The variable is set before the AppDomain is created so that its EventLog writes
            // files under the folder; the old value is restored in finally.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            try
            {
                RunInAppDomain(Path.Combine(Data, "nologging.config"), () =>
                {
                    Log.Debug("starting");
                    Log.Info("ready");
                    Log.Warn("disk 90% full");
                    Log.Error(new IOException("disk full"), new Dictionary<string, object> { { "Drive", "C" } });
                });

                // Exactly one .log file must exist under Application. It holds the Error entry
                // with the exception's type and message, and the property shown as Drive - C.
                string entry = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(folder, "Application"), "*.log")));
                Assert.Contains("Source: Enterprise Library Logging", entry);
                Assert.Contains(string.Join(Environment.NewLine, "Category: Error", "Message: System.IO.IOException: disk full",
                    "Extended Properties: Drive - C"), entry);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", eventLogType);
                Directory.Delete(folder, true);
            }
        }
    }
}
