namespace drarenix.Tools;

public enum LogLevel
{
    /// <summary>
    /// Ordered from most to least verbose; None disables output.
    /// </summary>
    DeepTrace,
    Trace,
    Normal,
    Error,
    None
}
