using System;
using System.Collections.Generic;

namespace drarenix.Tools;

/// <summary>
/// A single telemetry event transmission, including whether it succeeded and the error message on failure.
/// </summary>
public sealed record TelemetryTransmission(
    DateTime TimestampUtc,
    string EventName,
    string Level,
    IReadOnlyDictionary<string, string> Properties,
    bool Success,
    string? ErrorMessage)
{
    /// <summary>
    /// Formats the local time with milliseconds, e.g. "14:03:07.250 [info] app-start -&gt;
    /// gesendet"; on failure the error message follows in parentheses.
    /// </summary>
    public override string ToString() =>
        $"{TimestampUtc.ToLocalTime():HH:mm:ss.fff} [{Level}] {EventName} " +
        (Success ? "-> gesendet" : "-> fehlgeschlagen (" + ErrorMessage + ")");
}
