/*
 * Sends the app's log calls to one Serilog file logger built by Init. Until Init runs, every
 * logging method does nothing because _logger is null, and a later Init replaces the logger.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Checkbox20_CommonTypes;

public class CbLogger
{
    /// <summary>
    /// WRITE only (no query level)!!
    /// </summary>
    public enum LogLevel
    {
        ERROR = 0x0A,

        WARNING = 0x07,

        INFO = 0x03,

        DEBUG = 0x00
    }

    private static ILogger? _logger;

    public static void Init(LogLevel logLevel, string logPath, string sourceName, string attachmentFilename,
        int rolloverCount)
    {
        // Each LogLevel picks the matching Serilog minimum level; an undefined value falls back to
        // Debug, so everything is written.
        var levelSwitch = logLevel switch
        {
            LogLevel.DEBUG => new LoggingLevelSwitch(LogEventLevel.Debug),
            LogLevel.INFO => new LoggingLevelSwitch(LogEventLevel.Information),
            LogLevel.WARNING => new LoggingLevelSwitch(LogEventLevel.Warning),
            LogLevel.ERROR => new LoggingLevelSwitch(LogEventLevel.Error),
            _ => new LoggingLevelSwitch(LogEventLevel.Debug)
        };

        // Daily rolling inserts the date between "-" and ".log"; rolloverCount caps how many such
        // files are kept, and shared lets several processes write one file.
        var fullLogFilename = Path.Combine(logPath, sourceName + "-.log");
        // With rollOnFileSizeLimit false, a day's file stops taking events once it reaches 1 GB.
        _logger = new LoggerConfiguration()
            .MinimumLevel
            .ControlledBy(levelSwitch)
            .WriteTo
            .File(
                fullLogFilename,
                outputTemplate:
                "{Timestamp:yyyy-MM-dd HH:mm:ss.ffff zzz} [{SourceName}] [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1073741824, // 1 GB
                rollOnFileSizeLimit: false,
                shared: true,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: rolloverCount)
            .CreateLogger()
            .ForContext("SourceName", sourceName);
    }

    /// <summary>
    /// Each method prefixes the message with the calling type's short name, as in "CbCommon: ...".
    /// </summary>
    public static void Error(Type className, Exception ex)
    {
        _logger?.Error(ex, $"{className.Name}: Exception occurred!");
    }

    public static void Error(Type className, string msg)
    {
        _logger?.Error($"{className.Name}: {msg}");
    }

    public static void Error(Type className, string msg, Exception ex)
    {
        _logger?.Error(ex, $"{className.Name}: {msg}");
    }

    public static void Warning(Type className, string msg)
    {
        _logger?.Warning($"{className.Name}: {msg}");
    }

    public static void Info(Type className, string msg)
    {
        _logger?.Information($"{className.Name}: {msg}");
    }

    public static void Debug(Type className, string msg)
    {
        _logger?.Debug($"{className.Name}: {msg}");
    }
}
