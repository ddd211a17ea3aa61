/*
 * Exercises the file logger: which levels are written, the line layout with category and scope,
 * two loggers of one provider appending to one file, and the file name each LogRollingInterval
 * produces. xUnit makes a new instance per test, so each test gets its own temporary _folder and
 * can count files in it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talrenix.FileLogging.LoggingProvider;

namespace Tests;

public class FileLoggingTests
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void AddFileLoggerWritesTheEnabledLevelsWithCategoryAndScope()
    {
        var services = new ServiceCollection();
        // Only Information and Error are enabled, so the Debug line is dropped.
        services.Configure<FileLoggingSettings>(x => x.EnabledLogLevels = new List<LogLevel> { LogLevel.Information, LogLevel.Error });
        services.AddLogging(x => x.AddFileLogger("app", _folder, true));
        using (var provider = services.BuildServiceProvider())
        {
            var logger = provider.GetRequiredService<ILogger<FileLoggingTests>>();
            logger.LogDebug("hidden");
            logger.LogInformation("first");
            using (logger.BeginScope("Job"))
            {
                logger.LogError("inside");
            }
        }

        string[] lines = File.ReadAllLines(Path.Combine(_folder, $"app_{DateTime.Now:yyyyMMdd}.log"));
        Assert.Equal(3, lines.Length);
        Assert.EndsWith("] [--FileLoggingTests--] [-Information-]: first", lines[0]);
        // The expected file holds an empty line between the two entries, and the scoped entry
        // shows (Job) after its level.
        Assert.Equal("", lines[1]);
        Assert.EndsWith("] [--FileLoggingTests--] [--  Error  --]:    (Job) inside", lines[2]);
    }

    [Fact]
    public void LoggersOfAProviderThatReopensTheFileAppendToIt()
    {
        using var provider = new FileLoggingProvider("shared.txt", _folder, false);
        provider.CreateLogger("Some.Namespace.One").LogInformation("one");
        provider.CreateLogger("Two").LogWarning("two");

        string[] lines = File.ReadAllLines(Path.Combine(_folder, "shared.txt"));
        Assert.Equal(2, lines.Length);
        // Only the last segment of Some.Namespace.One appears as the category.
        Assert.EndsWith("] [--       One       --] [-Information-]: one", lines[0]);
        Assert.EndsWith("] [--       Two       --] [-- Warning --]: two", lines[1]);
    }

    [Theory]
    [InlineData(LogRollingInterval.None, "^roll\\.log$")]
    [InlineData(LogRollingInterval.Hour, "^roll_{0:yyyyMMddHH}\\.log$")]
    [InlineData(LogRollingInterval.Day, "^roll_{0:yyyyMMdd}\\.log$")]
    [InlineData(LogRollingInterval.Month, "^roll_{0:yyyyMM}\\.log$")]
    [InlineData(LogRollingInterval.Year, "^roll_{0:yyyy}\\.log$")]
    [InlineData(LogRollingInterval.Week, "^roll_{0:yyyy}-W\\d{{1,2}}\\.log$")]
    [InlineData(LogRollingInterval.ApplicationStart, "^roll_{0:yyyyMMdd}_\\d{{4}}\\.log$")]
    public void RollingIntervalNamesTheFile(LogRollingInterval interval, string pattern)
    {
        using (var provider = new ServiceCollection().AddLogging(x => x.AddFileLogger("roll", _folder, false, interval)).BuildServiceProvider())
        {
            // Resolving ILoggerFactory alone creates the provider, and the test expects one file
            // even though nothing is logged.
            provider.GetRequiredService<ILoggerFactory>();
        }

        // string.Format fills {0:...} with the current time and turns {{1,2}} into {1,2}; Week
        // expects yyyy-W plus a week number, and ApplicationStart expects the date plus four
        // digits.
        Assert.Matches(string.Format(pattern, DateTime.Now), Path.GetFileName(Assert.Single(Directory.GetFiles(_folder))));
    }
}
