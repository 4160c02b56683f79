// Stands in for Enterprise Library 5 Logging's configuration: the loggingConfiguration section of the application's
// config file (its plain form, see the README), the data of a configured listener, and the factory that builds the
// LogWriter from the section.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging.Filters;
using Microsoft.Practices.EnterpriseLibrary.Logging.Formatters;
using Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners;

namespace Microsoft.Practices.EnterpriseLibrary.Logging.Configuration
{
    /// <summary>The loggingConfiguration section, kept as XML for the LogWriterFactory.</summary>
    public class LoggingSettings : ConfigurationSection
    {
        public const string SectionName = "loggingConfiguration";

        internal XElement Element { get; private set; }

        protected override void DeserializeSection(XmlReader reader)
        {
            Element = XElement.Load(reader);
        }
    }

    /// <summary>A configured listener: a TraceListener type made with its parameterless constructor, and its formatter.</summary>
    public class CustomTraceListenerData
    {
        public CustomTraceListenerData(string name, string type, string formatter)
        {
            Name = name;
            Type = type;
            Formatter = formatter;
        }

        public string Name { get; }

        public string Type { get; }

        public string Formatter { get; }

        internal TraceListener BuildTraceListener(IDictionary<string, ILogFormatter> formatters)
        {
            var listener = (TraceListener)Activator.CreateInstance(System.Type.GetType(Type, true));
            listener.Name = Name;
            if (Formatter != null && listener is CustomTraceListener custom)
            {
                custom.Formatter = formatters[Formatter];
            }
            return listener;
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class LogWriterFactory
    {
        private readonly IConfigurationSource configurationSource;

        public LogWriterFactory(IConfigurationSource configurationSource)
        {
            this.configurationSource = configurationSource;
        }

        /// <exception cref="InvalidOperationException">The configuration has no loggingConfiguration section.</exception>
        public LogWriter Create()
        {
            var settings = configurationSource.GetSection(LoggingSettings.SectionName) as LoggingSettings;
            if (settings?.Element == null)
            {
                throw new InvalidOperationException("The configuration has no " + LoggingSettings.SectionName + " section.");
            }
            XElement root = settings.Element;

            var formatters = Adds(root, "formatters").ToDictionary(
                add => (string)add.Attribute("name"), add => (ILogFormatter)new TextFormatter((string)add.Attribute("template")));
            var listeners = Adds(root, "listeners").ToDictionary(
                add => (string)add.Attribute("name"),
                add => new CustomTraceListenerData((string)add.Attribute("name"), (string)add.Attribute("type"),
                    (string)add.Attribute("formatter")).BuildTraceListener(formatters));
            var sources = Adds(root, "categorySources").ToDictionary(
                add => (string)add.Attribute("name"),
                add => new LogSource((string)add.Attribute("name"),
                    Adds(add, "listeners").Select(listener => listeners[(string)listener.Attribute("name")]),
                    (SourceLevels)Enum.Parse(typeof(SourceLevels), (string)add.Attribute("switchValue") ?? "All"), true));
            var empty = new LogSource("Empty");
            // Here the filters, the special sources, the default category "General" and both flags
            // are fixed, unlike Enterprise Library, which reads its filters and specialSources
            // elements and its defaultCategory, tracingEnabled and
            // logWarningsWhenNoCategoriesMatch attributes.
            return new LogWriter(new ILogFilter[0], sources, empty, empty, empty, "General", false, false);
        }

        private static IEnumerable<XElement> Adds(XElement parent, string collection)
        {
            return parent.Elements(collection).Elements("add");
        }
    }
}
