namespace drarenix.Tools;

/// <summary>
/// LogLevels to be used with logging
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// The numeric order is what Log compares. Trace starts at 1, so default(LogLevel) is 0, below
    /// every named level.
    /// </summary>
    Trace = 1, Normal, Warn, Error
}
