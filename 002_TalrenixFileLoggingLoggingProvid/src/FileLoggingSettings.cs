using Microsoft.Extensions.Logging;

namespace Talrenix.FileLogging.LoggingProvider;

public class FileLoggingSettings
{
    /// <summary>
    ///     Log levels enabled...if no log levels are set then assume logging is turned off.
    /// </summary>
    public List<LogLevel> EnabledLogLevels { get; set; } = new List<LogLevel>();
}
