/*
 * Wraps one static Serilog logger for the loader. Init must run first: until then the logger is
 * null and every LogMessage and LogError call is dropped, as is any call with an empty message.
 * Each message is prefixed with its session label, e.g. "Procedure: Reset device...".
 */
using System;
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.File;


namespace Prinozo.FWLoader
{
    internal static class Log
    {
        #region private/const props
        private static ILogger? _logger;
        #endregion

        #region public methods

        public static void LogMessage(string session, string message)
        {
            if (string.IsNullOrEmpty(message))
                return;
            _logger?.Information($"{session}: {message}");
        }
        public static void LogError(string session, string message, Exception ex)
        {
            if (string.IsNullOrEmpty(message))
                return;
            _logger?.Error(ex, $"{session}: {message}");
        }

        public static void LogError(string session, string message)
        {
            if (string.IsNullOrEmpty(message))
                return;
            _logger?.Error($"{session}: {message}");
        }

        /// <summary>
        /// Creates the log folder if needed, maps the LogLevel to a Serilog minimum level and
        /// writes to a daily rolling file named sourceName-.log, into which Serilog inserts the
        /// period stamp. The shared flag lets several processes write the same file, and
        /// rolloverCount limits how many files are kept. logPath must not be null.
        /// </summary>
        public static void Init(LogLevel logLevel, string? logPath, string sourceName, int rolloverCount)
        {
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath!);
            }

            LoggingLevelSwitch? levelSw = null;
            switch (logLevel)
            {
                case LogLevel.DEBUG:
                    levelSw = new LoggingLevelSwitch(LogEventLevel.Debug);
                    break;
                case LogLevel.INFO:
                    levelSw = new LoggingLevelSwitch(LogEventLevel.Information);
                    break;
                case LogLevel.WARNING:
                    levelSw = new LoggingLevelSwitch(LogEventLevel.Warning);
                    break;
                case LogLevel.ERROR:
                    levelSw = new LoggingLevelSwitch(LogEventLevel.Error);
                    break;
            }

            string filePath = Path.Combine(logPath!, $"{sourceName}-.log");
            _logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(levelSw)
            .WriteTo.File(
                path: filePath,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.ffff zzz} [{SourceName}] [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024,     // 1GB
                shared: true,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: rolloverCount
            )
            .CreateLogger()
            .ForContext("SourceName", sourceName);
        }

        #endregion
    }
}
