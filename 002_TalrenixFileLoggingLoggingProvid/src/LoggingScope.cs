namespace Talrenix.FileLogging.LoggingProvider;

/// <summary>
///     A logging scope... mainly used for BeginScope()
/// </summary>
internal class LoggingScope : IDisposable
{
    private readonly Action _onDispose;

    /// <summary>
    ///     Setup initial body
    /// </summary>
    /// <param name="onDispose">i.e. Dispose method</param>
    public LoggingScope(Action onDispose)
    {
        _onDispose = onDispose;
    }
    
    /// <summary>
    ///     Dispose of the LoggingScope
    /// </summary>
    public void Dispose()
    {
        _onDispose();
    }
}
