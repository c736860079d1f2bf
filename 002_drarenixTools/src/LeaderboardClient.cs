/*
 * Wraps the App Control Center score and player-name web endpoints in typed async calls. Each
 * public method first rejects blank required strings, then builds a request through CreateRequest,
 * which adds the fixed route prefix and the key, install-token and user-agent headers, and
 * attaches a JSON body or query string. Score submission and leaderboard reads go through
 * SendRequestAsync, which throws on any non-success status. The four player-name methods send
 * directly and let a chosen set of error statuses through, so that those response bodies are still
 * deserialized into PlayerNameClaimResult. Failure messages come from ReadError, and an empty
 * response body gives null or default rather than an exception.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace drarenix.Tools;

/// <summary>
/// Client for public App Control Center leaderboard/score endpoints.
/// </summary>
public sealed class LeaderboardClient
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly string _apiKey;
    private readonly string _userAgent;
    /// <summary>
    /// Used only when deserializing responses. Request bodies built by JsonContent.Create do not
    /// receive these options and use that library's own web defaults.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="LeaderboardClient"/> class.
    /// </summary>
    /// <param name="baseUrl">Site base URL, for example a norraRia client's configured `AppControlCenter:BaseUrl`.</param>
    /// <param name="apiKey">Plugin API key used for App Control Center leaderboard endpoints.</param>
    /// <param name="userAgent">The user agent string to identify the client.</param>
    public LeaderboardClient(string baseUrl, string apiKey, string userAgent = "LeaderboardClient/1.0")
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Base URL cannot be empty.", nameof(baseUrl));

        // Trimming the trailing slash keeps the URL joined in CreateRequest from holding a double
        // slash: a base ending in "/" plus "/wp-json/..." would otherwise give "//wp-json".
        _baseUrl = baseUrl.TrimEnd('/');
        // Only null is rejected, so an empty key is accepted and still sent as the X-ACC-Key
        // header.
        _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));
        // A null or whitespace user agent falls back to the same default as the parameter's
        // default value.
        _userAgent = string.IsNullOrWhiteSpace(userAgent) ? "LeaderboardClient/1.0" : userAgent;
        // Owned by this instance and reused by every request it sends.
        _httpClient = new HttpClient();
    }

    /// <summary>
    /// Submits a score for a player.
    /// </summary>
    /// <param name="scoreKey">The score/leaderboard key, for example `monopoly_high_score`.</param>
    /// <param name="playerId">Stable player identifier supplied by the app.</param>
    /// <param name="displayName">Public display name for the player.</param>
    /// <param name="score">Score value to submit.</param>
    /// <param name="dimensions">Optional leaderboard filter values.</param>
    /// <param name="payload">Optional app-specific JSON payload.</param>
    public async Task<ScoreSubmissionResult> SubmitScoreAsync(
        string scoreKey,
        string playerId,
        string displayName,
        long score,
        IReadOnlyDictionary<string, object>? dimensions = null,
        IReadOnlyDictionary<string, object>? payload = null)
    {
        // These checks run before any request is built, so invalid input throws ArgumentException
        // without any network traffic.
        if (string.IsNullOrWhiteSpace(scoreKey)) throw new ArgumentException("Score key cannot be empty.", nameof(scoreKey));
        if (string.IsNullOrWhiteSpace(playerId)) throw new ArgumentException("Player ID cannot be empty.", nameof(playerId));
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Display name cannot be empty.", nameof(displayName));

        // The using declaration disposes the request, including its content, once the method
        // returns after the send.
        using var request = CreateRequest(HttpMethod.Post, "/scores/submit");
        // The anonymous object's property names become the JSON keys. Null dimensions or payload
        // are sent as JSON nulls, not left out.
        request.Content = JsonContent.Create(new
        {
            scoreKey,
            playerId,
            displayName,
            score,
            dimensions,
            payload
        });

        // Any non-success status surfaces as an HttpRequestException from SendRequestAsync.
        return await SendRequestAsync<ScoreSubmissionResult>(request);
    }

    /// <summary>
    /// Claims or refreshes a verified Player Name for a player.
    /// </summary>
    public async Task<PlayerNameClaimResult?> ClaimPlayerNameAsync(string playerId, string displayName, string email = "")
    {
        if (string.IsNullOrWhiteSpace(playerId)) throw new ArgumentException("Player ID cannot be empty.", nameof(playerId));
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Display name cannot be empty.", nameof(displayName));

        using var request = CreateRequest(HttpMethod.Post, "/scores/player-name");
        request.Content = JsonContent.Create(new
        {
            playerId,
            displayName,
            email
        });

        using var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        // A 409 Conflict does not throw. Its body is parsed like a success, so callers have to
        // read the result to learn the outcome.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Conflict)
            throw new HttpRequestException($"API Error {(int)response.StatusCode}: {ReadError(content)}");

        // A blank body gives null for both success and tolerated error statuses.
        return string.IsNullOrWhiteSpace(content) ? null : JsonSerializer.Deserialize<PlayerNameClaimResult>(content, _jsonOptions);
    }

    /// <summary>
    /// Verifies an email code for a pending Player Name claim.
    /// </summary>
    public async Task<PlayerNameClaimResult?> VerifyPlayerNameEmailAsync(string playerId, string displayName, string code)
    {
        if (string.IsNullOrWhiteSpace(playerId)) throw new ArgumentException("Player ID cannot be empty.", nameof(playerId));
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Display name cannot be empty.", nameof(displayName));
        if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Verification code cannot be empty.", nameof(code));

        using var request = CreateRequest(HttpMethod.Post, "/scores/player-name/verify-email");
        request.Content = JsonContent.Create(new
        {
            playerId,
            displayName,
            code
        });

        using var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        // 401, 410 and 429 are passed through to deserialization along with success. Every other
        // failure status throws.
        if (!response.IsSuccessStatusCode &&
            response.StatusCode != HttpStatusCode.Unauthorized &&
            response.StatusCode != HttpStatusCode.Gone &&
            response.StatusCode != HttpStatusCode.TooManyRequests)
            throw new HttpRequestException($"API Error {(int)response.StatusCode}: {ReadError(content)}");

        return string.IsNullOrWhiteSpace(content) ? null : JsonSerializer.Deserialize<PlayerNameClaimResult>(content, _jsonOptions);
    }

    /// <summary>
    /// Requests email confirmation for deleting a verified Player Name.
    /// </summary>
    public async Task<PlayerNameClaimResult?> RequestDeletePlayerNameAsync(string playerId, string displayName)
    {
        if (string.IsNullOrWhiteSpace(playerId)) throw new ArgumentException("Player ID cannot be empty.", nameof(playerId));
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Display name cannot be empty.", nameof(displayName));

        using var request = CreateRequest(HttpMethod.Post, "/scores/player-name/request-delete");
        request.Content = JsonContent.Create(new
        {
            playerId,
            displayName
        });

        using var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        // 409 and 404 return their parsed body instead of throwing.
        if (!response.IsSuccessStatusCode &&
            response.StatusCode != HttpStatusCode.Conflict &&
            response.StatusCode != HttpStatusCode.NotFound)
            throw new HttpRequestException($"API Error {(int)response.StatusCode}: {ReadError(content)}");

        return string.IsNullOrWhiteSpace(content) ? null : JsonSerializer.Deserialize<PlayerNameClaimResult>(content, _jsonOptions);
    }

    /// <summary>
    /// Verifies the email confirmation code for a pending Player Name deletion.
    /// </summary>
    public async Task<PlayerNameClaimResult?> VerifyDeletePlayerNameAsync(string playerId, string displayName, string code)
    {
        if (string.IsNullOrWhiteSpace(playerId)) throw new ArgumentException("Player ID cannot be empty.", nameof(playerId));
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Display name cannot be empty.", nameof(displayName));
        if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Verification code cannot be empty.", nameof(code));

        using var request = CreateRequest(HttpMethod.Post, "/scores/player-name/verify-delete");
        request.Content = JsonContent.Create(new
        {
            playerId,
            displayName,
            code
        });

        using var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        // This call tolerates the widest set of statuses of all the methods: 401, 404, 409, 410
        // and 429 all reach deserialization.
        if (!response.IsSuccessStatusCode &&
            response.StatusCode != HttpStatusCode.Unauthorized &&
            response.StatusCode != HttpStatusCode.NotFound &&
            response.StatusCode != HttpStatusCode.Conflict &&
            response.StatusCode != HttpStatusCode.Gone &&
            response.StatusCode != HttpStatusCode.TooManyRequests)
            throw new HttpRequestException($"API Error {(int)response.StatusCode}: {ReadError(content)}");

        return string.IsNullOrWhiteSpace(content) ? null : JsonSerializer.Deserialize<PlayerNameClaimResult>(content, _jsonOptions);
    }

    /// <summary>
    /// Gets leaderboard data for a score key.
    /// </summary>
    public async Task<ScoreLeaderboardResponse> GetLeaderboardAsync(string scoreKey, int limit = 50, string? playerId = null)
    {
        if (string.IsNullOrWhiteSpace(scoreKey)) throw new ArgumentException("Score key cannot be empty.", nameof(scoreKey));
        // Out-of-range limits are corrected rather than rejected: 0 becomes 1 and 1000 becomes
        // 250.
        limit = Math.Clamp(limit, 1, 250);

        // Both values are percent-escaped, so a key "high score" is sent as "high%20score". The
        // player_id parameter is appended only when playerId is not blank.
        var endpoint = $"/scores/leaderboard?score_key={Uri.EscapeDataString(scoreKey)}&limit={limit}";
        if (!string.IsNullOrWhiteSpace(playerId))
            endpoint += $"&player_id={Uri.EscapeDataString(playerId)}";

        using var request = CreateRequest(HttpMethod.Get, endpoint);
        return await SendRequestAsync<ScoreLeaderboardResponse>(request);
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string endpoint)
    {
        // The final address is the trimmed base, then the fixed "/wp-json/appcontrolcenter/v1"
        // route, then the endpoint, which may already carry a query string.
        var request = new HttpRequestMessage(method, _baseUrl + "/wp-json/appcontrolcenter/v1" + endpoint);
        // The API key header is added to every request. The install token header below is added
        // only when a current token exists at the moment the request is built.
        request.Headers.Add("X-ACC-Key", _apiKey);
        // An installation token proves a specific PC, beyond whatever the shared plugin
        // key alone identifies - lets the server tell two devices apart.
        if (!string.IsNullOrEmpty(InstallTokenProvider.Current))
            request.Headers.Add("X-ACC-Install-Token", InstallTokenProvider.Current);
        // HttpHeaders.Add validates the value, so a malformed custom user agent throws a
        // FormatException here on every request.
        request.Headers.Add("User-Agent", _userAgent);
        return request;
    }

    private async Task<T> SendRequestAsync<T>(HttpRequestMessage request)
    {
        // The response is disposed when this method returns, after its body has been read into a
        // string.
        using var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        // The body is read before the status check so ReadError can put the server's message into
        // the exception text.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"API Error {(int)response.StatusCode}: {ReadError(content)}");

        // An empty body returns default, which is null for reference types even though T is
        // declared non-nullable, so callers may receive null.
        return string.IsNullOrWhiteSpace(content)
            ? default!
            : JsonSerializer.Deserialize<T>(content, _jsonOptions)!;
    }

    private static string ReadError(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return "Empty response from server.";

        try
        {
            // Deserialized without the instance options, so property matching follows the
            // serializer's default case-sensitive rules.
            var error = JsonSerializer.Deserialize<ErrorResponse>(content);
            // When the body parses but carries no usable Error value, the raw body text is
            // returned instead.
            return string.IsNullOrWhiteSpace(error?.Error) ? content : error.Error;
        }
        catch (JsonException)
        {
            // Bodies that are not JSON, such as an HTML error page, are returned unchanged as the
            // message.
            return content;
        }
    }
}
