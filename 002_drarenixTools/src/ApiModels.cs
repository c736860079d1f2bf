/*
 * Holds the data shapes exchanged with the control-center web API. Every wire name is fixed by a
 * JsonPropertyName attribute, so request bodies keep their snake_case keys even though the client
 * serializes them without its own options. Response types are filled by the client's deserializer.
 * Their non-null defaults mean a key that is absent from a reply leaves an empty string, array or
 * object instead of null. The few computed properties derive display values from the deserialized
 * fields and are not read from JSON.
 */
using System.Text.Json.Serialization;

namespace drarenix.Tools;

public sealed class ChangelogResponse
{
    [JsonPropertyName("changelogs")]
    public ChangelogItem[] Changelogs { get; set; } = [];
}

public sealed class NotificationResponse
{
    [JsonPropertyName("notifications")]
    public NotificationItem[] Notifications { get; set; } = [];
}

/// <summary>
/// Returned by GetAppNotificationsAsync, with the app block and its notification list as two
/// sibling keys of one JSON object.
/// </summary>
public sealed class AppNotificationResponse
{
    [JsonPropertyName("app")]
    public AppInfo App { get; set; } = new();

    [JsonPropertyName("notifications")]
    public AppNotificationItem[] Notifications { get; set; } = [];
}

public sealed class AppNotificationItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("notification_date")]
    public DateTime NotificationDate { get; set; }

    /// <summary>
    /// Formats only the date part with a custom pattern, so the time of day is dropped and the
    /// result is always four-digit year, month and day separated by hyphens.
    /// </summary>
    public string Date => NotificationDate.ToString("yyyy-MM-dd");
}

/// <summary>
/// Filled by GetAppInfoAsync through ParseAppInfo, which accepts either this object bare or nested
/// under an "app" key.
/// </summary>
public sealed class AppInfo
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("homepage_url")]
    public string HomepageUrl { get; set; } = "";

    [JsonPropertyName("product_url")]
    public string ProductUrl { get; set; } = "";

    [JsonPropertyName("website_url")]
    public string WebsiteUrl { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("microsoft_store_id")]
    public string MicrosoftStoreId { get; set; } = "";

    [JsonPropertyName("android_store_id")]
    public string AndroidStoreId { get; set; } = "";

    [JsonPropertyName("apple_store_id")]
    public string AppleStoreId { get; set; } = "";

    /// <summary>
    /// Takes the first non-blank link in the fixed order homepage, product, website, plain url. For
    /// example, a blank HomepageUrl and a ProductUrl of " x " yield "x", and four blank fields
    /// yield "".
    /// </summary>
    public string PreferredWebsiteUrl =>
        FirstNonEmpty(HomepageUrl, ProductUrl, WebsiteUrl, Url);

    /// <summary>
    /// Builds a Windows Store protocol link from the trimmed, percent-escaped id. A blank id gives
    /// "" rather than a link with an empty ProductId.
    /// </summary>
    public string MicrosoftStoreUrl =>
        string.IsNullOrWhiteSpace(MicrosoftStoreId)
            ? ""
            : $"ms-windows-store://pdp/?ProductId={Uri.EscapeDataString(MicrosoftStoreId.Trim())}";

    /// <summary>
    /// Skips null, empty and whitespace-only values and returns the first remaining one trimmed, or
    /// "" when none is left.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return "";
    }
}

public sealed class StatisticsResponse
{
    /// <summary>
    /// With System.Text.Json, the object values here arrive as JsonElement instances, so callers
    /// must inspect their ValueKind rather than cast to string or number.
    /// </summary>
    [JsonPropertyName("statistics")]
    public Dictionary<string, object> Statistics { get; set; } = new();
}

public sealed class TrackEventRequest
{
    [JsonPropertyName("app")]
    public string App { get; set; } = "";

    [JsonPropertyName("event")]
    public string Event { get; set; } = "";
}

public sealed class ErrorResponse
{
    [JsonPropertyName("error")]
    public string Error { get; set; } = "";
}

public sealed class ChangelogItem
{
    [JsonPropertyName("versions")]
    public VersionInfo[] Versions { get; set; } = [];
}

public sealed class VersionInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("changelog")]
    public string Changelog { get; set; } = "";
}

public sealed class NotificationItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("notification_date")]
    public DateTime NotificationDate { get; set; }
}

/// <summary>
/// Has no JSON attributes because GetMotdAsync builds it by hand from the "message" and "url"
/// fields. Url stays null when that field is missing or is not a JSON string.
/// </summary>
public sealed class MotdResult
{
    public string Text { get; set; } = "";
    public string? Url { get; set; }
}

/// <summary>
/// Posted by TrackTelemetryEventAsync, which rejects an empty Event but sends every other field
/// exactly as set.
/// </summary>
public sealed class TelemetryEventRequest
{
    [JsonPropertyName("app")]
    public string App { get; set; } = "";

    [JsonPropertyName("event")]
    public string Event { get; set; } = "";

    /// <summary>
    /// Sent as "info" unless the caller sets another level.
    /// </summary>
    [JsonPropertyName("level")]
    public string Level { get; set; } = "info";

    [JsonPropertyName("properties")]
    public Dictionary<string, string> Properties { get; set; } = new();

    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; } = "";

    [JsonPropertyName("os")]
    public string Os { get; set; } = "";

    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = "";
}

/// <summary>
/// Posted by TrackTelemetryExceptionAsync, which checks only that the object itself is not null, so
/// empty fields are sent as they are.
/// </summary>
public sealed class TelemetryExceptionRequest
{
    [JsonPropertyName("app")]
    public string App { get; set; } = "";

    [JsonPropertyName("exception_type")]
    public string ExceptionType { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("stack_trace")]
    public string StackTrace { get; set; } = "";

    [JsonPropertyName("properties")]
    public Dictionary<string, string> Properties { get; set; } = new();

    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; } = "";

    [JsonPropertyName("os")]
    public string Os { get; set; } = "";

    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = "";
}

public sealed class TelemetryAckResponse
{
    /// <summary>
    /// Reads false both when the server answers false and when the key is absent.
    /// </summary>
    [JsonPropertyName("received")]
    public bool Received { get; set; }
}
