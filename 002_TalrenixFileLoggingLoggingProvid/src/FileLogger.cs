using Microsoft.Extensions.Logging;

namespace Talrenix.FileLogging.LoggingProvider;

public class FileLogger : ILogger
{
    private static readonly AsyncLocal<string?> _currentScope = new();
    private int _scopeDepth;
    private int _scopeDepthPreviousLog;
    private readonly string _categoryName = "";
    private readonly List<LogLevel> _enabledLogLevels;
    private readonly string _filePath = "";
    private readonly StreamWriter _writer;
    private readonly object _lock;

    /// <summary>
    ///     The provider that created this logger and rolls its log file
    /// </summary>
    internal FileLoggingProvider? Provider { get; init; }

    /// <summary>
    ///     Constructor for FileLogger given a StreamWriter
    /// </summary>
    /// <param name="lockObj">The object to lock on while logging</param>
    /// <param name="writer">StreamWriter for this logger to write to</param>
    /// <param name="categoryName">Name of the category to include in the log</param>
    /// <param name="enabledLogLevels">Log Levels enabled to be logged</param>
    public FileLogger(object lockObj, StreamWriter writer, string categoryName, List<LogLevel> enabledLogLevels)
    {
        _categoryName = categoryName;
        _enabledLogLevels = enabledLogLevels;
        _writer = writer;
        _lock = lockObj;
    }

    /// <summary>
    ///     Constructor for FileLogger given a filepath to open and write to
    /// </summary>
    /// <param name="lockObj">The object to lock on while logging</param>
    /// <param name="filePath">The filepath to write to</param>
    /// <param name="categoryName">Name of the category to include in the log</param>
    /// <param name="enabledLogLevels">Log Levels enabled to be logged</param>
    public FileLogger(object lockObj, string filePath, string categoryName, List<LogLevel> enabledLogLevels)
    {
        _categoryName = categoryName;
        _filePath = filePath;
        _enabledLogLevels = enabledLogLevels;
        _lock = lockObj;
    }

    /// <summary>
    ///     Begin a log scope
    /// </summary>
    /// <param name="state">A scope name</param>
    /// <typeparam name="TState"></typeparam>
    /// <returns></returns>
    public IDisposable BeginScope<TState>(TState state)
    {
        var previousScope = _currentScope.Value;
        _currentScope.Value = state?.ToString();
        Interlocked.Increment(ref _scopeDepth);
        return new LoggingScope(() =>
        {
            _currentScope.Value = previousScope;
            Interlocked.Decrement(ref _scopeDepth);
        });
    }

    /// <summary>
    ///     Log a message
    /// </summary>
    /// <param name="logLevel">The log level</param>
    /// <param name="eventId">The event id</param>
    /// <param name="state">The log message</param>
    /// <param name="exception">Any exception message</param>
    /// <param name="formatter">Formatter for the log message</param>
    /// <typeparam name="TState"></typeparam>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
        Func<TState, Exception, string> formatter)
    {
        // Check if this log level is enabled
        if (!IsEnabled(logLevel))
        {
            return;
        }
        
        // Get the total log entry and build the log message with pad and styling etc
        var scopeName = _currentScope.Value;
        var logEntry = formatter(state, exception);
        var message = "";

        // Pad the category and log level
        (string pCat, string pLog) = PadNames(_categoryName, logLevel.ToString());

        // Add the category if need be
        if (!string.IsNullOrEmpty(_categoryName))
        {
            message = $"[{DateTime.Now}] [{pCat}] [{pLog}]:";
        }
        else
        {
            message = $"[{DateTime.Now}] [{pLog}]:";
        }

        // Add the scope if need be, add tab for the scope depth
        if (!string.IsNullOrEmpty(scopeName))
        {
            logEntry = " (" + scopeName + ") " + logEntry;
        }

        for (var i = 0; i < _scopeDepth; i++)
        {
            logEntry = "  " + logEntry; // two spaces
        }

        // Combine message and the log entry
        message = message + " " + logEntry;

        // If this log entry has 'broken' from previous log entry scope then add new line
        // For example
        //     Log1
        //     ScopeLog1
        //     ScopeLogLog1
        //     (new line inserted)
        //     Log2
        // Without this new line added scope indentation would be odd
        if (_scopeDepthPreviousLog != _scopeDepth)
        {
            message = Environment.NewLine + message;
        }

        // Lock on this and write to file or open writer, of the file the provider has rolled to
        lock (_lock)
        {
            var (writer, filePath) = Provider?.CurrentLogFile() ?? (_writer, _filePath);
            if (writer != null)
            {
                writer.WriteLine(message);
            }
            else
            {
                File.AppendAllText(filePath, message + Environment.NewLine);
            }
        }

        _scopeDepthPreviousLog = _scopeDepth;
    }

    /// <summary>
    ///     Check if the log level is enabled for this logger
    /// </summary>
    /// <param name="logLevel"></param>
    /// <returns></returns>
    public bool IsEnabled(LogLevel logLevel)
    {
        return _enabledLogLevels == null || _enabledLogLevels.Contains(logLevel);
    }

    /// <summary>
    ///     Add pad and styling to the passed in strings
    /// </summary>
    /// <param name="categoryName"></param>
    /// <param name="logLevel"></param>
    /// <returns></returns>
    private static (string, string) PadNames(string categoryName, string logLevel)
    {
        var numberOfCatDashes = categoryName.Length < FileLoggingProvider.CATEGORYNAMEPAD ? (int)Math.Ceiling((FileLoggingProvider.CATEGORYNAMEPAD - categoryName.Length) / 2.0) : 0;
        var numberOfLogLvlDashes = logLevel.Length < FileLoggingProvider.LOGLEVELPAD ? (int)Math.Ceiling((FileLoggingProvider.LOGLEVELPAD - logLevel.Length) / 2.0) : 0;
        var catPad = new string(' ', numberOfCatDashes);
        var logLvlPad = new string(' ', numberOfLogLvlDashes);

        var (catPadLeft, catPadRight) = PadNamesAddStyling(catPad);
        var (logLvlPadLeft, logLvlPadRight) = PadNamesAddStyling(logLvlPad);


        return ($"{catPadLeft}{categoryName}{catPadRight}",
            $"{logLvlPadLeft}{logLevel}{logLvlPadRight}");
    }

    /// <summary>
    ///     Add styling paddn
    /// </summary>
    /// <param name="padStr"></param>
    /// <returns></returns>
    private static (string, string) PadNamesAddStyling(string padStr)
    {
        var padStrRight = padStr;

        for (var i = 0; i < 2; i++)
        {
            if (padStr.Length <= i)
            {
                break;
            }

            char[] padStrCharArr = padStr.ToCharArray();
            padStrCharArr[i] = '-';
            padStr = new string(padStrCharArr);

            char[] padStrRightCharArr = padStrRight.ToCharArray();
            padStrRightCharArr[^(i + 1)] = '-';
            padStrRight = new string(padStrRightCharArr);
        }

        return (padStr, padStrRight);
    }
}
