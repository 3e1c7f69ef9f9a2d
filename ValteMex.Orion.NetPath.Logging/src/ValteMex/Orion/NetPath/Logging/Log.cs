/*
 * Wraps a log4net logger named after the type that created the Log and passes each message and
 * exception on to it unchanged. Before the first Log exists, the static constructor hands the
 * entry assembly to GlobalContextInitializer and the app domain's configuration file path to
 * ConfigurationFileRegistrar.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace ValteMex.Orion.NetPath.Logging {
    public class Log
    {
        static Log()
        {
            var entryAssembly = Assembly.GetEntryAssembly();
            // GetEntryAssembly gives null when the process was started from unmanaged code, and
            // then the context properties are skipped.
            if (entryAssembly != null)
            {
                GlobalContextInitializer.SetProperties(entryAssembly);
            }
            ConfigurationFileRegistrar.Register(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
        }

        /// <summary>
        /// The logger is named after the class that creates it.
        /// </summary>
        public Log()
        {
            // Frame 1 is the method that ran new Log(). For a static field such as
            // PacketRecorder's Logger, that method is the type's static constructor, so the logger
            // is named PacketRecorder. If that method is unavailable, the name falls back to Log.
            var callerType = new StackFrame(1, false).GetMethod()?.DeclaringType ?? typeof(Log);
            this.logger = LogManager.GetLogger(callerType);
        }

        public bool IsDebugEnabled => this.logger.IsDebugEnabled;

        public void Debug(object message) => this.logger.Debug(message);

        public void Debug(object message, Exception exception) => this.logger.Debug(message, exception);

        public void DebugFormat(string format, params object[] args) => this.logger.DebugFormat(format, args);

        public void Info(object message) => this.logger.Info(message);

        public void Info(object message, Exception exception) => this.logger.Info(message, exception);

        public void InfoFormat(string format, params object[] args) => this.logger.InfoFormat(format, args);

        public void Warn(object message) => this.logger.Warn(message);

        public void Warn(object message, Exception exception) => this.logger.Warn(message, exception);

        public void Error(object message) => this.logger.Error(message);

        public void Error(object message, Exception exception) => this.logger.Error(message, exception);

        private readonly ILog logger;
    }
}
