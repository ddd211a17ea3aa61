using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Talrenix.FileLogging.LoggingProvider;

public static class FileLoggingExtensions
{
    /// <summary>
    ///     Add FileLogger to the builder, will create log files under passed in path
    /// </summary>
    /// <param name="builder">ILoggingBuilder</param>
    /// <param name="logFileName">Name of the Log File</param>
    /// <param name="logFilePath">Path to the Log Files</param>
    /// <param name="keepFileStreamOpen">Keep the file stream open, if false the filepath will be recalculated each log event</param>
    /// <returns></returns>
    public static ILoggingBuilder AddFileLogger
    (
        this ILoggingBuilder builder,
        string logFileName,
        string logFilePath,
        bool keepFileStreamOpen
    )
    {
        builder.Services.AddSingleton<ILoggerProvider>(provider =>
        {
            var settings = provider.GetRequiredService<IOptions<FileLoggingSettings>>();
            return new FileLoggingProvider(logFileName, logFilePath, keepFileStreamOpen, LogRollingInterval.Day, settings);
        });

        builder.SetMinimumLevel(LogLevel.Trace);

        return builder;
    }
    
    /// <summary>
    ///     Add FileLogger to the builder, will create log files under passed in path
    /// </summary>
    /// <param name="builder">ILoggingBuilder</param>
    /// <param name="logFileName">Name of the Log File</param>
    /// <param name="logFilePath">Path to the Log Files</param>
    /// <param name="keepFileStreamOpen">Keep the file stream open, if false the filepath will be recalculated each log event</param>
    /// <param name="interval">How frequently to roll the log files</param>
    /// <returns></returns>
    public static ILoggingBuilder AddFileLogger
    (
        this ILoggingBuilder builder,
        string logFileName,
        string logFilePath,
        bool keepFileStreamOpen,
        LogRollingInterval interval
    )
    {
        builder.Services.AddSingleton<ILoggerProvider>(provider =>
        {
            var settings = provider.GetRequiredService<IOptions<FileLoggingSettings>>();
            return new FileLoggingProvider(logFileName, logFilePath, keepFileStreamOpen, interval, settings);
        });
      
        builder.SetMinimumLevel(LogLevel.Trace);

        return builder;
    }
}
