/*
 * Chooses how often the provider moves logging to a new, date-suffixed file.
 */
namespace Talrenix.FileLogging.LoggingProvider;

public enum LogRollingInterval
{
    None,
    Hour,
    Day,
    Week,
    Month,
    Year,
    /// <summary>
    /// Its suffix is set once at setup and never rolled afterwards.
    /// </summary>
    ApplicationStart,
}
