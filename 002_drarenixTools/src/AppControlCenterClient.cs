/*
 * Talks to the control-center REST API through one shared instance whose settings are read from
 * AppControlCenterConfiguration the first time Instance is used. Every request is built by
 * CreateRequest, which prefixes the fixed API path and attaches the key, the optional install
 * token and a user agent. The typed calls pass through SendRequestAsync, which turns any failure
 * into HttpRequestException. GetAppInfoAsync and GetMotdAsync send their requests themselves and
 * return null on any problem instead. Calls whose path contains the app id first run EnsureAppId.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace drarenix.Tools;

public sealed class AppControlCenterClient
{
    /// <summary>
    /// The factory runs once, on first access to Instance, and captures the configuration values as
    /// they are at that moment, so later Configure calls do not reach this client. If BaseUrl is
    /// blank, the constructor throws; Lazy in its default mode caches that exception and rethrows
    /// it on every later access.
    /// </summary>
    private static readonly Lazy<AppControlCenterClient> LazyInstance = new(() =>
    {
        return new AppControlCenterClient(AppControlCenterConfiguration.BaseUrl, AppControlCenterConfiguration.ApiKey, AppControlCenterConfiguration.AppId);
    });

    public static AppControlCenterClient Instance => LazyInstance.Value;

    /// <summary>
    /// One HttpClient is reused for every request made by the singleton.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly string _apiKey;
    private readonly JsonSerializerOptions _jsonOptions;

    private readonly int _appId;

    private AppControlCenterClient(string baseUrl, string apiKey, int appId)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Base URL cannot be empty.", nameof(baseUrl));
        
        // Trailing slashes are removed so that appending "/wp-json/..." never produces a double
        // slash; a base ending in "/" or "//" loses both.
        _baseUrl = baseUrl.TrimEnd('/');
        _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));
        _appId = appId;
        _httpClient = new HttpClient();
        // Reading is case-insensitive. The camelCase policy only affects properties without
        // JsonPropertyName, which among the models means the computed ones and MotdResult. These
        // options are used for reading only, not for request bodies.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    /// <summary>
    /// Deserializes the reply directly as one ChangelogItem, so a top-level "versions" array is
    /// expected.
    /// </summary>
    public async Task<ChangelogItem> GetChangelogAsync()
    {
        EnsureAppId();
        using var request = CreateRequest(HttpMethod.Get, $"/changelogs/{_appId}");
        return await SendRequestAsync<ChangelogItem>(request);
    }

    public async Task<ChangelogItem> GetChangelogAsync(string currentVersion)
    {
        EnsureAppId();
        if (string.IsNullOrEmpty(currentVersion))
            throw new ArgumentException("Current version cannot be empty.", nameof(currentVersion));

        // Percent-escapes the version so it stays a single query value; for example, "1.0 beta" is
        // sent as "1.0%20beta".
        var encodedVersion = Uri.EscapeDataString(currentVersion);
        using var request = CreateRequest(HttpMethod.Get, $"/changelogs/{_appId}?version={encodedVersion}");
        return await SendRequestAsync<ChangelogItem>(request);
    }

    public async Task<AppNotificationResponse> GetAppNotificationsAsync()
    {
        EnsureAppId();
        using var request = CreateRequest(HttpMethod.Get, $"/notifications/{_appId}");
        return await SendRequestAsync<AppNotificationResponse>(request);
    }

    /// <summary>
    /// Tries three endpoint shapes in order and returns the first one that answers successfully
    /// with a non-empty body that parses to a non-null AppInfo. A non-success status, an empty
    /// body, a network error or bad JSON moves on to the next shape, and null comes back only when
    /// all three fail.
    /// </summary>
    public async Task<AppInfo?> GetAppInfoAsync()
    {
        EnsureAppId();

        var candidates = new[]
        {
            $"/apps/{_appId}",
            $"/app/{_appId}",
            $"/app?app_id={_appId}"
        };

        foreach (var endpoint in candidates)
        {
            try
            {
                using var request = CreateRequest(HttpMethod.Get, endpoint);
                using var response = await _httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                    continue;

                var json = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(json))
                    continue;

                var parsed = ParseAppInfo(json);
                if (parsed is not null)
                    return parsed;
            }
            catch
            {
                // Try next endpoint shape.
            }
        }

        return null;
    }

    private AppInfo? ParseAppInfo(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Unwraps an "app" object when present and otherwise uses the root as it is, so
        // {"app":{"id":3}} and {"id":3} both yield Id 3.
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("app", out var appElement) &&
            appElement.ValueKind == JsonValueKind.Object)
        {
            root = appElement;
        }

        // Re-reads the raw text of the chosen element before the JsonDocument is disposed. A root
        // that is the JSON literal null yields null, which makes the caller try the next endpoint.
        return JsonSerializer.Deserialize<AppInfo>(root.GetRawText(), _jsonOptions);
    }

    /// <summary>
    /// Needs no app id because the path is fixed. Any failure, including a non-success status or
    /// malformed JSON, gives null rather than an exception.
    /// </summary>
    public async Task<MotdResult?> GetMotdAsync()
    {
        using var request = CreateRequest(HttpMethod.Get, "/motd");
        try
        {
            using var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return null;

            var body = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(body))
                return null;

            using var doc = JsonDocument.Parse(body);
            JsonElement el = doc.RootElement;
            // A JSON array contributes its first element, and an empty array contributes nothing.
            // Any other root is used as it is; if it is not an object, TryGetProperty throws, and
            // the catch below turns that into null.
            JsonElement? msgOpt =
                el.ValueKind == JsonValueKind.Array
                    ? (el.GetArrayLength() > 0 ? el[0] : null)
                    : el;

            if (!msgOpt.HasValue)
                return null;

            JsonElement msgEl = msgOpt.Value;

            var text = TryGetString(msgEl, "message");
            // A blank message returns null, so a MotdResult handed to callers never has empty
            // text.
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var url = TryGetString(msgEl, "url");
            return new MotdResult { Text = text, Url = url };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first listed property that exists as a JSON string. Properties holding numbers,
    /// objects or null are skipped, and null is returned when none match.
    /// </summary>
    private static string? TryGetString(JsonElement el, params string[] names)
    {
        foreach (var n in names)
        {
            if (el.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String)
                return p.GetString();
        }
        return null;
    }

    /// <summary>
    /// Unlike the other calls, this one does not use the configured app id; the app name comes from
    /// the caller.
    /// </summary>
    public async Task<StatisticsResponse> TrackEventAsync(string app, string eventName)
    {
        if (string.IsNullOrEmpty(app))
            throw new ArgumentException("App cannot be empty.", nameof(app));
        if (string.IsNullOrEmpty(eventName))
            throw new ArgumentException("Event name cannot be empty.", nameof(eventName));

        using var request = CreateRequest(HttpMethod.Post, "/statistics/event");
        var payload = new TrackEventRequest { App = app, Event = eventName };
        // Serialized without _jsonOptions, so the body keys come only from the JsonPropertyName
        // attributes, "app" and "event".
        request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        
        return await SendRequestAsync<StatisticsResponse>(request);
    }

    public async Task<TelemetryAckResponse> TrackTelemetryEventAsync(TelemetryEventRequest payload)
    {
        if (payload == null)
            throw new ArgumentNullException(nameof(payload));
        // Only the event name is checked; every other telemetry field may be empty.
        if (string.IsNullOrEmpty(payload.Event))
            throw new ArgumentException("Event name cannot be empty.", nameof(payload));

        using var request = CreateRequest(HttpMethod.Post, "/telemetry/event");
        request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        return await SendRequestAsync<TelemetryAckResponse>(request);
    }

    public async Task<TelemetryAckResponse> TrackTelemetryExceptionAsync(TelemetryExceptionRequest payload)
    {
        if (payload == null)
            throw new ArgumentNullException(nameof(payload));

        using var request = CreateRequest(HttpMethod.Post, "/telemetry/exception");
        request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        return await SendRequestAsync<TelemetryAckResponse>(request);
    }


    /// <summary>
    /// Blocks calls whose URL contains the app id while that id is 0 or negative, for example while
    /// AppId still has its default 0, so no request is sent with an invalid path.
    /// </summary>
    private void EnsureAppId()
    {
        if (_appId <= 0)
            throw new ArgumentException("App ID must be greater than 0.", nameof(_appId));
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string endpoint)
    {
        // The endpoint must begin with "/" because it is appended directly after the fixed API
        // prefix.
        var request = new HttpRequestMessage(method, _baseUrl + "/wp-json/appcontrolcenter/v1" + endpoint);
        request.Headers.Add("X-ACC-Key", _apiKey);
        // The install token is read anew for each request, so a token obtained after this
        // singleton was created is still sent. The header is left out while the token is null or
        // empty.
        var installToken = InstallTokenProvider.Current;
        if (!string.IsNullOrEmpty(installToken))
            request.Headers.Add("X-ACC-Install-Token", installToken);
        request.Headers.Add("User-Agent", "AppControlCenterClient/1.0");
        return request;
    }

    /// <summary>
    /// Funnels every outcome into either a deserialized T or an HttpRequestException.
    /// HttpRequestExceptions raised inside the try block pass through the first catch unchanged,
    /// and any other exception is wrapped with the original kept as InnerException.
    /// </summary>
    private async Task<T> SendRequestAsync<T>(HttpRequestMessage request)
    {
        try
        {
            using var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                try
                {
                    // When the error body parses as JSON, its "error" text goes into the message,
                    // and a missing key leaves that text empty. A body that is not JSON falls to
                    // the catch and is quoted raw, for example "API Error 500: Internal error".
                    var error = JsonSerializer.Deserialize<ErrorResponse>(content, _jsonOptions);
                    throw new HttpRequestException($"API Error {(int)response.StatusCode}: {error?.Error ?? content}");
                }
                catch (JsonException)
                {
                    throw new HttpRequestException($"API Error {(int)response.StatusCode}: {content}");
                }
            }

            // A success status with an empty body is still treated as a failure, because there is
            // nothing to deserialize.
            if (string.IsNullOrEmpty(content))
            {
                throw new HttpRequestException("Empty response from server.");
            }

            var result = JsonSerializer.Deserialize<T>(content, _jsonOptions);
            return result!;
        }
        catch (HttpRequestException)
        {
            throw;
        }
        catch (JsonException ex)
        {
            throw new HttpRequestException("Failed to parse API response.", ex);
        }
        catch (Exception ex)
        {
            throw new HttpRequestException("An error occurred while communicating with the API.", ex);
        }
    }
}
