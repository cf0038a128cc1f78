namespace Ixdalin.Vms.Backend.VrmAuthPluginService.BvmsConfig
{
    using System.IO;

    using log4net;
    using log4net.Appender;
    using log4net.Layout;
    using log4net.Repository.Hierarchy;

    /// <summary>
    /// This class is responsible for configuring the BvmsAuthPlugin logger
    /// </summary>
    public class LoggerConfig
    {
        #region Constants
        private const string BVMSAuthPluginLog = "BVMSAuthPlugin.log";
        #endregion

        #region Public methods

        /// <summary>
        /// Sets logger config parameters like log file path and log level
        /// </summary>
        public static void SetLoggingParams(LogLevel logLevel, int numberOfDays, string loggingPath)
        {
            var log4NetHierarchy = (Hierarchy)LogManager.GetRepository();
            var logger = LogManager.GetLogger(typeof(LoggerConfig));

            // Stop the already configured logging service if any
            if (log4NetHierarchy.Configured)
            {
                if (logLevel == LogLevel.Off)
                {
                    logger.InfoFormat("Shutting down logging for BVMS Auth Plugin");
                    logger.InfoFormat("\n******************************************************************");
                }

                // ShutDown calls close behind the scenes to the RollingFileAppender, so the file-handle is released.
                log4NetHierarchy.Shutdown();
                log4NetHierarchy.Configured = false;
            }

            if (logLevel != LogLevel.Off)
            {
                var patternLayout = new PatternLayout();
                patternLayout.ConversionPattern = "%d %r [%t] %p %C %M - %m%n";
                patternLayout.ActivateOptions();

                var roller = new RollingFileAppender();
                roller.CountDirection = 1;
                roller.AppendToFile = true;
                roller.ImmediateFlush = true;
                roller.StaticLogFileName = false;
                roller.File = Path.Combine(loggingPath, BVMSAuthPluginLog);
                roller.MaxSizeRollBackups = 20;
                roller.RollingStyle = RollingFileAppender.RollingMode.Size;
                roller.MaximumFileSize = "10MB";
                roller.DatePattern = "yyyy-MM-dd";
                roller.Layout = patternLayout;
                roller.ActivateOptions();
                log4NetHierarchy.Root.AddAppender(roller);

                // Sets the memory appender
                // The current implementation is unused within the BVMSAuthPlugins.
                // We should still support the appender to enable retrieving the latest log-messages programmatically.
                var memory = new LatestEventsMemoryAppender();
                memory.ActivateOptions();
                log4NetHierarchy.Root.AddAppender(memory);

                switch (logLevel)
                {
                    case LogLevel.Error:
                        log4NetHierarchy.Root.Level = log4net.Core.Level.Error;
                        break;

                    case LogLevel.Warning:
                        log4NetHierarchy.Root.Level = log4net.Core.Level.Warn;
                        break;

                    case LogLevel.Info:
                        log4NetHierarchy.Root.Level = log4net.Core.Level.Info;
                        break;

                    case LogLevel.Debug:
                        log4NetHierarchy.Root.Level = log4net.Core.Level.Debug;
                        break;
                }

                log4NetHierarchy.Configured = true;
            }

            logger.InfoFormat("\n******************************************************************");
            logger.InfoFormat("Logger initialized. LogLevel:{0}, LogPath:{1}", logLevel, loggingPath);
        }

        #endregion

        /// <summary>
        /// A memory appender that starts over once it holds MaxEventCount events, so that it does not grow for as long as the service runs.
        /// </summary>
        private class LatestEventsMemoryAppender : MemoryAppender
        {
            private const int MaxEventCount = 1000;

            protected override void Append(log4net.Core.LoggingEvent loggingEvent)
            {
                if (this.m_eventsList.Count >= MaxEventCount)
                {
                    this.Clear();
                }

                base.Append(loggingEvent);
            }
        }

        public enum LogLevel : ushort
        {
            /// <summary>
            /// No log entries
            /// </summary>
            Off = 0,

            /// <summary>
            ///  Error and above
            /// </summary>
            Error,

            /// <summary>
            /// Warning and above
            /// </summary>
            Warning,

            /// <summary>
            /// Info and above
            /// </summary>
            Info,

            /// <summary>
            /// Everything incl. Debug
            /// </summary>
            Debug
        }
    }
}
