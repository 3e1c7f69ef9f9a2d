/*
 * Runs Log in a throwaway application domain configured with a log4net section. It then reads the
 * written file to check level filtering and the text of warnings with error codes and exceptions.
 */
using System;
using System.IO;
using ValteMex.Orion.NetPath.Logging;
using Xunit;

namespace TraceNG.Tests.Logging
{
    public class LogTests
    {
        /// <summary>
        /// Log registers its host's configuration file when first used, so each run gets an
        /// application domain of its own whose configuration file says where log4net writes.
        /// </summary>
        private static string RunInDomainConfiguredBy(string log4netSection, CrossAppDomainDelegate write)
        {
            var folder = Path.Combine(Path.GetTempPath(), "TraceNG.Tests.Log." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var logFile = Path.Combine(folder, "trace.log");
            var configurationFile = Path.Combine(folder, "host.config");
            // LOGFILE is swapped for this run's log path, so the section can stay a constant.
            File.WriteAllText(configurationFile, "<configuration>" + log4netSection.Replace("LOGFILE", logFile) + "</configuration>");
            // ApplicationBase is the current domain's base directory, where the new domain finds
            // the assemblies it loads.
            var domain = AppDomain.CreateDomain("LogTests", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = configurationFile
            });
            try
            {
                domain.DoCallBack(write);
            }
            finally
            {
                // Runs even when the callback throws; the log is read and the folder deleted only
                // after the domain is gone.
                AppDomain.Unload(domain);
            }
            // A missing file reads as empty, so the assertions fail on content rather than with an
            // IO error.
            var text = File.Exists(logFile) ? File.ReadAllText(logFile) : "";
            Directory.Delete(folder, true);
            return text;
        }

        /// <summary>
        /// At root level INFO, Debug is dropped while Info and Warn are written, each as level,
        /// logger name, message and any exception.
        /// </summary>
        private const string FileAtInfo =
            "<log4net><appender name='file' type='log4net.Appender.FileAppender'><file value='LOGFILE' />" +
            "<layout type='log4net.Layout.PatternLayout'><conversionPattern value='%level %logger %message %exception%newline' /></layout>" +
            "</appender><root><level value='INFO' /><appender-ref ref='file' /></root></log4net>";

        private static void WriteDebugInfoAndWarn()
        {
            var log = new Log();
            log.Debug("debug line");
            log.Info("info line");
            log.Warn("warn line", 10014.From());
            log.Warn("failed line", 10015.From(new InvalidOperationException("lost connection")));
        }

        [Fact]
        public void LogWritesThroughLog4NetWhereTheConfigurationFileSays()
        {
            var text = RunInDomainConfiguredBy(FileAtInfo, WriteDebugInfoAndWarn);

            // The expected logger name is the test class, the type in which Log is created.
            Assert.Contains("INFO TraceNG.Tests.Logging.LogTests info line", text);
            Assert.Contains("WARN TraceNG.Tests.Logging.LogTests warn line ErrorCode: 10014", text);
            Assert.Contains("WARN TraceNG.Tests.Logging.LogTests failed line ErrorCode: 10015 System.InvalidOperationException: lost connection", text);
            Assert.DoesNotContain("debug line", text);
        }
    }
}
