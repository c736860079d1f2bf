/*
 * Sends JSON POST requests to the hub's add-on endpoints and turns the responses into typed
 * results. Each public method builds its request through CreateRequest, which attaches the API key
 * and, when one is current, the install token. It then hands the request to SendRequestAsync,
 * which reads the whole body and throws an AddonApiException built from the error body on any
 * non-success status. On success it returns default for an empty body and otherwise deserializes
 * ignoring case. AddonService creates a new client for each call, so no two calls share an
 * instance.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace drarenix.Tools.Addons;

/// <summary>
/// Client for the add-on endpoints of the App Control Center API. Returns an
/// <see cref="AddonStatusResult"/> per account key.
/// </summary>
public sealed class AddonClient
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly string _apiKey;
    private readonly JsonSerializerOptions _jsonOptions;

    public AddonClient(string baseUrl, string apiKey)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Base URL cannot be empty.", nameof(baseUrl));

        // Trailing slashes are trimmed so that appending "/wp-json/..." never produces a double
        // slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));

        // A request that runs past 20 seconds fails with an exception from SendAsync instead of
        // waiting indefinitely.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Names given by JsonPropertyName are also matched ignoring case, so "Addon_Key" would
        // still bind to AddonKey.
        _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    }

    /// <summary>POST /addons/paddle/status — body {"accountKey"}.</summary>
    public async Task<AddonStatusResult?> GetStatusAsync(string accountKey)
    {
        using var request = CreateRequest(HttpMethod.Post, "/addons/paddle/status");
        // The anonymous object serializes with its member names as written, giving a body such as
        // {"accountKey":"..."}.
        request.Content = JsonContent(new { accountKey });
        return await SendRequestAsync<AddonStatusResult>(request);
    }

    /// <summary>POST /addons/paddle/spend — spends a consumable add-on.</summary>
    public async Task<AddonSpendResult?> SpendAsync(string accountKey,
        string addonKey, int amount, string idempotencyKey, string reason = "")
    {
        using var request = CreateRequest(HttpMethod.Post, "/addons/paddle/spend");
        request.Content = JsonContent(new { accountKey, addonKey, amount,
            idempotencyKey, reason });
        return await SendRequestAsync<AddonSpendResult>(request);
    }

    /// <summary>Asks the hub to email a one-time recovery code to the buyer's
    /// account email.</summary>
    public async Task RequestRecoveryAsync(string email)
    {
        using var request = CreateRequest(HttpMethod.Post, "/addons/paddle/recover/request");
        request.Content = JsonContent(new { email });
        // The body is parsed only so that malformed JSON still raises an error; the parsed value
        // is discarded.
        await SendRequestAsync<JsonElement>(request);
    }

    /// <summary>Swaps the emailed code for the buyer's add-on accounts.</summary>
    public async Task<RecoveredAddonAccount[]> ConfirmRecoveryAsync(string email, string code)
    {
        using var request = CreateRequest(HttpMethod.Post, "/addons/paddle/recover/confirm");
        request.Content = JsonContent(new { email, code });
        var r = await SendRequestAsync<AddonRecoveryConfirmResult>(request);
        // An empty response body yields null here, which becomes an empty array rather than null.
        return r?.Accounts ?? Array.Empty<RecoveredAddonAccount>();
    }

    private static StringContent JsonContent(object payload) => new(
        JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

    private HttpRequestMessage CreateRequest(HttpMethod method, string endpoint)
    {
        var request = new HttpRequestMessage(method, _baseUrl + "/wp-json/appcontrolcenter/v1" + endpoint);
        request.Headers.Add("X-ACC-Key", _apiKey);
        // The install token header is optional; without a current token only X-ACC-Key and
        // User-Agent are sent.
        if (!string.IsNullOrEmpty(InstallTokenProvider.Current))
            request.Headers.Add("X-ACC-Install-Token", InstallTokenProvider.Current!);
        request.Headers.Add("User-Agent", "AddonClient/1.0");
        return request;
    }

    private async Task<T?> SendRequestAsync<T>(HttpRequestMessage request)
    {
        using var response = await _httpClient.SendAsync(request);
        // The body is read before the status check so that an error response's JSON can feed
        // BuildError.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw BuildError(response.StatusCode, body);
        // For the result classes default is null; for RequestRecoveryAsync it is a default
        // JsonElement, which is discarded anyway.
        if (string.IsNullOrEmpty(body)) return default;
        try
        {
            return JsonSerializer.Deserialize<T>(body, _jsonOptions);
        }
        catch (JsonException ex)
        {
            // A malformed success body surfaces as a plain HttpRequestException, not an
            // AddonApiException, so it carries no error code or balance.
            throw new HttpRequestException("Failed to parse API response.", ex);
        }
    }

    private AddonApiException BuildError(HttpStatusCode statusCode, string content)
    {
        try
        {
            // For example, a 402 with {"error":"insufficient_balance","balance":3} gives ErrorCode
            // "insufficient_balance", Balance 3 and the message "API Error 402:
            // insufficient_balance"; a JSON body without "error" puts the raw body in the message.
            var err = JsonSerializer.Deserialize<AddonErrorResponse>(content, _jsonOptions);
            return new AddonApiException(statusCode, err?.Error, err?.Balance,
                $"API Error {(int)statusCode}: {err?.Error ?? content}");
        }
        catch (JsonException)
        {
            // Non-JSON error bodies, an empty one included, keep the raw text in the message with
            // a null code and balance.
            return new AddonApiException(statusCode, null, null,
                $"API Error {(int)statusCode}: {content}");
        }
    }
}
