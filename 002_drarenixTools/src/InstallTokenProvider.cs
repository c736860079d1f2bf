using System.Net.Http.Json;
using System.Text.Json;

namespace drarenix.Tools;

/// <summary>
/// Holds the install token that tells the backend this installation apart from others. The
/// clients send it as X-ACC-Install-Token whenever it is set.
/// </summary>
public static class InstallTokenProvider
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly object Lock = new();
    private static Task? _pending;

    public static string? Current { get; private set; }

    /// <summary>
    /// Where the token is kept between runs; set by the caller (AppControlCenterOptions).
    /// </summary>
    public static IInstallTokenStore? Store { get; set; }

    /// <summary>
    /// Returns at once when a token is held; else loads it from Store, else asks the backend for
    /// a new one and saves it. Concurrent first calls share one request. A failure leaves Current
    /// empty and does not throw.
    /// </summary>
    public static Task EnsureAsync()
    {
        if (!string.IsNullOrEmpty(Current))
            return Task.CompletedTask;

        lock (Lock)
        {
            if (_pending is null || _pending.IsCompleted)
                _pending = LoadOrRequestAsync();
            return _pending;
        }
    }

    /// <summary>
    /// Drops the held token and clears Store, so the next EnsureAsync asks for a new one.
    /// </summary>
    public static void Invalidate()
    {
        Current = null;
        try { Store?.ClearAsync().GetAwaiter().GetResult(); }
        catch (Exception ex) { Logger.Log("[ACC] Clearing the install token failed: " + ex.Message, LogLevel.Normal); }
    }

    private static async Task LoadOrRequestAsync()
    {
        try
        {
            var store = Store;
            string? token = store is null ? null : await store.LoadAsync();
            if (string.IsNullOrEmpty(token))
            {
                token = await RequestAsync();
                if (string.IsNullOrEmpty(token))
                    return;
                if (store is not null)
                    await store.SaveAsync(token);
            }

            Current = token;
        }
        catch (Exception ex)
        {
            Logger.Log("[ACC] Install token could not be obtained: " + ex.Message, LogLevel.Normal);
        }
    }

    private static async Task<string?> RequestAsync()
    {
        string baseUrl = AppControlCenterConfiguration.BaseUrl;
        string apiKey = AppControlCenterConfiguration.ApiKey;
        string app = AppControlCenterConfiguration.EventAppName;
        if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(app))
            return null;

        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/wp-json/appcontrolcenter/v1/install-token");
        request.Headers.Add("X-ACC-Key", apiKey);
        request.Content = JsonContent.Create(new { app, platform = AppControlCenterConfiguration.Platform });
        using var response = await Http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            Logger.Log("[ACC] Install token request failed: " + (int)response.StatusCode, LogLevel.Normal);
            return null;
        }

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return doc.RootElement.TryGetProperty("install_token", out var token) && token.ValueKind == JsonValueKind.String
            ? token.GetString()
            : null;
    }
}
