// Stands in for Enterprise Library 5 Common (Microsoft.Practices.EnterpriseLibrary.Common.Configuration):
// the configuration types part 002 names. The configuration source is the application's config file.
using System;
using System.Configuration;

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    /// <summary>Names the configuration data class that describes the attributed type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationElementTypeAttribute : Attribute
    {
        public ConfigurationElementTypeAttribute(Type configurationType)
        {
        }
    }

    public interface IConfigurationSource : IDisposable
    {
        ConfigurationSection GetSection(string sectionName);
    }

    public static class ConfigurationSourceFactory
    {
        /// <summary>The application's configuration file (the AppDomain's configuration file).</summary>
        public static IConfigurationSource Create()
        {
            return new SystemConfigurationSource();
        }

        private class SystemConfigurationSource : IConfigurationSource
        {
            public ConfigurationSection GetSection(string sectionName)
            {
                return ConfigurationManager.GetSection(sectionName) as ConfigurationSection;
            }

            public void Dispose()
            {
            }
        }
    }
}
