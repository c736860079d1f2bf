namespace drarenix.Tools;

/// <summary>
/// LogLevels to be used with logging
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// The numeric order is what Log compares, from most to least verbose; None disables output.
    /// DeepTrace is 0, so default(LogLevel) is DeepTrace, below every other level.
    /// </summary>
    DeepTrace, Trace, Normal, Warn, Error, None
}
