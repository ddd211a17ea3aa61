using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Talrenix.FileLogging.LoggingProvider;

public class FileLoggingProvider : ILoggerProvider
{
    public const int LOGLEVELPAD = 12;
    public const int CATEGORYNAMEPAD = 20;

    private string _absoluteLogFilePath = "";
    private string _logFileName = "";
    private string _logFilePath = "";
    private LogRollingInterval _interval;
    private readonly bool _keepFileStreamOpen;
    private readonly List<LogLevel> _enabledLogLevels;
    private StreamWriter? _writer;
    private readonly object _lock = new();


    /// <summary>
    ///     Construct a FileLogger and setup the log file path. The FileLogger will open the filepath on each and every 'Log'
    ///     request
    /// </summary>
    /// <param name="logFileName">Name of the Log File</param>
    /// <param name="logFilePath">Filepath to log directory</param>
    /// <exception cref="Exception"></exception>
    public FileLoggingProvider(string logFileName, string logFilePath)
    {
        _keepFileStreamOpen = true;
        _absoluteLogFilePath = SetupLogFile(logFileName, logFilePath, LogRollingInterval.None);
        if (_keepFileStreamOpen)
        {
            _writer = new StreamWriter(_absoluteLogFilePath, true) { AutoFlush = true };
        }
        else
        {
            _writer = null;
        }
    }

    /// <summary>
    ///     Construct a FileLogger and setup the log file path.
    /// </summary>
    /// <param name="logFileName">Name of the Log File</param>
    /// <param name="logFilePath">Filepath to log directory</param>
    /// <param name="keepFileStreamOpen">
    ///     Logger will not keep the filestream open if false, this is useful if another process
    ///     wants to read in the logfile without locking
    /// </param>
    /// <exception cref="Exception"></exception>
    public FileLoggingProvider(string logFileName, string logFilePath, bool keepFileStreamOpen)
    {
        _keepFileStreamOpen = keepFileStreamOpen;
        _absoluteLogFilePath = SetupLogFile(logFileName, logFilePath, LogRollingInterval.None);
        if (_keepFileStreamOpen)
        {
            _writer = new StreamWriter(_absoluteLogFilePath, true) { AutoFlush = true };
        }
        else
        {
            _writer = null;
        }
    }

    /// <summary>
    ///     Construct a FileLogger and setup the log file path.
    /// </summary>
    /// <param name="logFileName">Name of the Log File</param>
    /// <param name="logFilePath">Filepath to log directory</param>
    /// <param name="keepFileStreamOpen">
    ///     Logger will not keep the filestream open if false, this is useful if another process
    ///     wants to read in the logfile without locking
    /// </param>
    /// <param name="interval">How frequently to roll the log files</param>
    /// <exception cref="Exception"></exception>
    public FileLoggingProvider(string logFileName, string logFilePath, bool keepFileStreamOpen,
        LogRollingInterval interval)
    {
        _keepFileStreamOpen = keepFileStreamOpen;
        _absoluteLogFilePath = SetupLogFile(logFileName, logFilePath, interval);
        if (_keepFileStreamOpen)
        {
            _writer = new StreamWriter(_absoluteLogFilePath, true) { AutoFlush = true };
        }
        else
        {
            _writer = null;
        }
    }

    /// <summary>
    ///     Construct a FileLogger and setup the log file path.
    /// </summary>
    /// <param name="logFileName">Name of the Log File</param>
    /// <param name="logFilePath">Filepath to log directory</param>
    /// <param name="keepFileStreamOpen">
    ///     Logger will not keep the filestream open if false, this is useful if another process
    ///     wants to read in the logfile without locking
    /// </param>
    /// <param name="interval">How frequently to roll the log files</param>
    /// <param name="options">Settings for file logging</param>
    /// <exception cref="Exception"></exception>
    public FileLoggingProvider(string logFileName, string logFilePath, bool keepFileStreamOpen, LogRollingInterval interval, IOptions<FileLoggingSettings> options)
    {
        _keepFileStreamOpen = keepFileStreamOpen;
        _absoluteLogFilePath = SetupLogFile(logFileName, logFilePath, interval);
        _enabledLogLevels = options.Value.EnabledLogLevels ?? new List<LogLevel>();
        if (_keepFileStreamOpen)
        {
            _writer = new StreamWriter(_absoluteLogFilePath, true) { AutoFlush = true };
        }
        else
        {
            _writer = null;
        }
    }

    /// <summary>
    ///     Create a new FileLogger (that is from Microsoft.Extensions.Logging)
    /// </summary>
    /// <param name="categoryName">Name the category for this logger</param>
    /// <returns>a FileLogger</returns>
    public ILogger CreateLogger(string categoryName)
    {
        if (categoryName.Contains('.'))
        {
            categoryName = categoryName.Split('.').Last();
        }

        if (_keepFileStreamOpen)
        {
            return new FileLogger(_lock, _writer, categoryName, _enabledLogLevels) { Provider = this };
        }

        return new FileLogger(_lock, _absoluteLogFilePath, categoryName, _enabledLogLevels) { Provider = this };
    }

    /// <summary>
    ///     The log file to write to now. When the rolling interval names another file than the current one, set that
    ///     file up and reopen the writer if the file stream is kept open. Called while holding the lock.
    /// </summary>
    /// <returns>The open writer, or null, and the absolute log file path</returns>
    internal (StreamWriter? writer, string filePath) CurrentLogFile()
    {
        if (_interval is not (LogRollingInterval.None or LogRollingInterval.ApplicationStart)
            && !Path.GetFileNameWithoutExtension(_absoluteLogFilePath).EndsWith(CalculateRollingIntervalFilenameSubstring(_interval)))
        {
            _absoluteLogFilePath = SetupLogFile(_logFileName, _logFilePath, _interval);
            if (_keepFileStreamOpen)
            {
                _writer?.Dispose();
                _writer = new StreamWriter(_absoluteLogFilePath, true) { AutoFlush = true };
            }
        }

        return (_writer, _absoluteLogFilePath);
    }

    /// <summary>
    ///     Dispose of or close the FileLogger
    /// </summary>
    public void Dispose()
    {
        if (_keepFileStreamOpen)
        {
            _writer?.Dispose();
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    ///     Setup the filepath for the log
    /// </summary>
    /// <param name="logFileName">Name of the log file</param>
    /// <param name="logFilePath">The filepath to create the log file inside</param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    private string SetupLogFile(string logFileName, string logFilePath, LogRollingInterval interval)
    {
        ArgumentException.ThrowIfNullOrEmpty(logFileName);
        ArgumentException.ThrowIfNullOrEmpty(logFilePath);
        (_logFileName, _logFilePath, _interval) = (logFileName, logFilePath, interval);

        // Set the path up in the event that an exception is generated 
        var absoluteLogFilePath = logFilePath + logFileName;

        try
        {
            // Remove extension, we want to add the date after name and before extension
            var ext = Path.GetExtension(logFileName);
            var fileName = Path.GetFileNameWithoutExtension(logFileName);
            
            // Add rolling interval if required
            fileName += CalculateRollingIntervalFilenameSubstring(interval);
            
            // Add back in the extension and create the absolute path
            if (string.IsNullOrEmpty(ext))
            {
                absoluteLogFilePath = Path.Combine(logFilePath, fileName + ".log");
            }
            else
            {
                absoluteLogFilePath = Path.Combine(logFilePath, fileName + ext);
            }
        }
        catch (Exception ex)
        {
            throw new Exception($"An error occurred while setting up rolling interval for log '{logFileName}'. " +
                                $"{ex.Message}");
        }

        try
        {
            if (!File.Exists(absoluteLogFilePath))
            {
                File.Create(absoluteLogFilePath).Dispose();
            }
        }
        catch (Exception ex)
        {
            throw new Exception($"An error occurred while setting up FileLoggingProvider " +
                                $"'{absoluteLogFilePath}'. {ex.Message}");
        }

        return absoluteLogFilePath;
    }

    private string CalculateRollingIntervalFilenameSubstring(LogRollingInterval interval)
    {
        switch (interval)
        {
            case LogRollingInterval.None:
                return "";
            case LogRollingInterval.ApplicationStart:
                var fourDigitSecond = ((double)DateTime.Now.Millisecond / 1000).ToString("F4").Substring(2);
                return $"_{DateTime.Now.ToString("yyyy-MM-dd").Replace("-", "")}_{fourDigitSecond}";
            case LogRollingInterval.Hour:
                return $"_{DateTime.Now.ToString("yyyy-MM-dd-HH").Replace("-", "")}";
            case LogRollingInterval.Day:
                return $"_{DateTime.Now.ToString("yyyy-MM-dd").Replace("-", "")}";
            case LogRollingInterval.Week:
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                var dateTimeFormat = culture.DateTimeFormat;
                return $"_{DateTime.Now.ToString("yyyy")}-W{culture.Calendar.GetWeekOfYear(DateTime.Now, dateTimeFormat.CalendarWeekRule, dateTimeFormat.FirstDayOfWeek)}";
            case LogRollingInterval.Month:
                return $"_{DateTime.Now.ToString("yyyy-MM").Replace("-", "")}";
            case LogRollingInterval.Year:
                return $"_{DateTime.Now.ToString("yyyy")}";
            default:
                return "";
        }
    }
}
