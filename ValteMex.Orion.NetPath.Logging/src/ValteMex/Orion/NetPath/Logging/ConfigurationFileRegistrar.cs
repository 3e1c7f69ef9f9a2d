/*
 * Points log4net at an XML configuration file and keeps watching that file for changes, at most
 * once per full path. Register returns early for missing files or paths already watched. It parses
 * the file to see whether it holds a log4net element, and only then configures and records the
 * path. The check is repeated under the same lock as the add, so two concurrent callers cannot
 * both configure one file. Any failure while reading or configuring is swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using log4net;
using log4net.Config;

namespace ValteMex.Orion.NetPath.Logging {
    internal static class ConfigurationFileRegistrar
    {
        internal static void Register(string configurationFilePath)
        {
            var configFileInfo = new FileInfo(configurationFilePath);
            if (! configFileInfo.Exists)
            {
                return;
            }

            // A host without an entry assembly (a test runner's domain) configures the repository
            // that Log's loggers come from.
            var logRepository = LogManager.GetRepository(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly());

            // This first check is only a cheap early exit. Another thread can still register the
            // same path while this one parses, hence the recheck below.
            lock (WatchedConfigurationFiles)
            {
                if (WatchedConfigurationFiles.Contains(configFileInfo.FullName))
                {
                    return;
                }
            }

            try
            {
                if (ConfigurationFileContainsLoggingSection(configFileInfo))
                {
                    lock (WatchedConfigurationFiles)
                    {
                        if (! WatchedConfigurationFiles.Contains(configFileInfo.FullName))
                        {
                            XmlConfigurator.ConfigureAndWatch(logRepository, configFileInfo);
                            WatchedConfigurationFiles.Add(configFileInfo.FullName);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private static bool ConfigurationFileContainsLoggingSection(FileInfo configFileInfo)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.Load(configFileInfo.FullName);
            // Matches log4net elements at any depth. Load throws on unreadable or malformed XML,
            // which Register's catch swallows.
            return xmlDocument.GetElementsByTagName("log4net").Count > 0;
        }

        /// <summary>
        /// Paths are compared ignoring case, so "C:\App.config" and "c:\app.config" count as one
        /// file.
        /// </summary>
        private static readonly HashSet<string> WatchedConfigurationFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
