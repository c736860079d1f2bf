/*
 * Wraps a storage HTTP JSON API: each public call builds a request with CreateRequest, sends it
 * and turns the reply into one of the result types below. CreateRequest attaches the API key, an
 * optional install token and the current StorageToken to every request, so a token assigned to
 * that property is sent on all later calls. SendRequestAsync throws a StorageApiException built by
 * BuildError on any non-success status. GetSaltAsync and GetItemAsync send their requests
 * themselves so that a 404 comes back as null instead.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace drarenix.Tools.Storage;

/// <summary>
/// Metadata for the standard AppControlCenter API owner state.
/// </summary>
public sealed class StorageOwnerState
{
    public required string OwnerId { get; init; }
    public required byte[] KdfSalt { get; init; }
    public required int KdfIterations { get; init; }
    /// <summary>SHA-256 of the auth key, so a resume can tell a wrong passphrase without the server.</summary>
    public byte[]? AuthKeyHash { get; init; }
    /// <summary>
    /// Settable, unlike the init-only key material, so a later login can replace the token and its
    /// expiry on the same state object.
    /// </summary>
    public string? StorageToken { get; set; }
    public DateTime? StorageTokenExpiresAt { get; set; }
}

// -------------------------------------------------------------------
//  DTOs for API responses
// -------------------------------------------------------------------

public sealed class StorageSaltResult
{
    /// <summary>
    /// Kept as the raw JSON string; RegisterOwnerAsync sends the salt as base64, so callers decode
    /// it before using it as bytes.
    /// </summary>
    [JsonPropertyName("kdf_salt")]
    public string KdfSalt { get; set; } = "";

    [JsonPropertyName("kdf_iterations")]
    public int KdfIterations { get; set; }
}

public sealed class StorageLoginResult
{
    [JsonPropertyName("storage_token")]
    public string StorageToken { get; set; } = "";

    /// <summary>
    /// System.Text.Json accepts only ISO 8601 text here; any other format raises a JsonException,
    /// which SendRequestAsync rethrows as an HttpRequestException.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public DateTime ExpiresAt { get; set; }
}

public sealed class PutItemResult
{
    [JsonPropertyName("version")]
    public long Version { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTime UpdatedAt { get; set; }
}

public sealed class GetItemResult
{
    /// <summary>
    /// Holds the base64 text that PutItemAsync uploaded, so callers need Convert.FromBase64String
    /// to get the bytes back.
    /// </summary>
    [JsonPropertyName("ciphertext")]
    public string Ciphertext { get; set; } = "";

    [JsonPropertyName("content_type")]
    public string ContentType { get; set; } = "";

    [JsonPropertyName("version")]
    public long Version { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTime UpdatedAt { get; set; }
}

public sealed class StorageItemMeta
{
    [JsonPropertyName("data_key")]
    public string DataKey { get; set; } = "";

    [JsonPropertyName("content_type")]
    public string ContentType { get; set; } = "";

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("version")]
    public long Version { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTime UpdatedAt { get; set; }
}

public sealed class ListItemsResult
{
    [JsonPropertyName("total_bytes")]
    public long TotalBytes { get; set; }

    [JsonPropertyName("quota_bytes")]
    public long QuotaBytes { get; set; }

    /// <summary>
    /// Starts as an empty array, so a response that omits "items" still gives an enumerable list.
    /// </summary>
    [JsonPropertyName("items")]
    public StorageItemMeta[] Items { get; set; } = Array.Empty<StorageItemMeta>();
}

public sealed class StorageSuccessResult
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
}

// -------------------------------------------------------------------
//  Generic Exceptions
// -------------------------------------------------------------------

public sealed class StorageApiException : HttpRequestException
{
    /// <summary>
    /// Null when the error body is not JSON or has no error field.
    /// </summary>
    public string? ErrorCode { get; }
    /// <summary>
    /// Passing statusCode to the base class lets catch blocks read StatusCode as with any
    /// HttpRequestException.
    /// </summary>
    public StorageApiException(HttpStatusCode statusCode, string? errorCode, string message)
        : base(message, null, statusCode)
    {
        ErrorCode = errorCode;
    }
}

// -------------------------------------------------------------------
//  Client
// -------------------------------------------------------------------

public sealed class StorageClient
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly string _apiKey;
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Neither LoginAsync nor VerifyEmailAsync sets this; the caller copies the returned token
    /// here. CreateRequest reads it on each request, so a change applies from the next call on.
    /// </summary>
    public string? StorageToken { get; set; }

    public StorageClient(string baseUrl, string apiKey)
    {
        if (string.IsNullOrWhiteSpace(baseUrl)) throw new ArgumentException("Base URL cannot be empty.", nameof(baseUrl));
        // Trimming keeps the joined URL to a single slash: a base of "B/" gives
        // "B/wp-json/appcontrolcenter/v1/storage/list".
        _baseUrl = baseUrl.TrimEnd('/');
        _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));

        _httpClient = new HttpClient();

        // The camel-case policy only affects properties without JsonPropertyName; every DTO here
        // names its fields explicitly.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    // -------------------------------------------------------------------
    //  RPC Calls
    // -------------------------------------------------------------------

    public async Task RegisterOwnerAsync(
        string ownerId,
        string kdfSaltBase64,
        int kdfIterations,
        string authKeyBase64)
    {
        using var request = CreateRequest(HttpMethod.Post, "/storage/register");
        request.Content = JsonContent(new
        {
            owner_id = ownerId,
            kdf_salt = kdfSaltBase64,
            kdf_iterations = kdfIterations,
            auth_key = authKeyBase64
        });

        // Only the HTTP status decides the outcome; the parsed body is discarded.
        await SendRequestAsync<StorageSuccessResult>(request);
    }

    public async Task<StorageSaltResult?> GetSaltAsync(string ownerId)
    {
        // Escaping keeps an owner id that contains '&' or '=' from splitting the query string.
        using var request = CreateRequest(HttpMethod.Get, $"/storage/salt?owner_id={Uri.EscapeDataString(ownerId)}");
        using var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        // Checked before the generic failure test so an unregistered owner gives null instead of
        // an exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null; // Not registered yet
        }

        if (!response.IsSuccessStatusCode)
        {
            throw BuildError(response.StatusCode, content);
        }

        // An empty 2xx body also returns null, so null does not by itself mean "not registered".
        if (string.IsNullOrEmpty(content)) return null;
        return JsonSerializer.Deserialize<StorageSaltResult>(content, _jsonOptions);
    }

    public async Task<StorageLoginResult> LoginAsync(string ownerId, string authKeyBase64)
    {
        using var request = CreateRequest(HttpMethod.Post, "/storage/login");
        request.Content = JsonContent(new
        {
            owner_id = ownerId,
            auth_key = authKeyBase64
        });

        // SendRequestAsync returns default on an empty body, so this can be null at runtime
        // despite the signature.
        return await SendRequestAsync<StorageLoginResult>(request);
    }

    public async Task<StorageLoginResult> VerifyEmailAsync(string ownerId, string code)
    {
        using var request = CreateRequest(HttpMethod.Post, "/storage/verify-email");
        request.Content = JsonContent(new
        {
            owner_id = ownerId,
            code = code
        });

        return await SendRequestAsync<StorageLoginResult>(request);
    }

    public async Task ResendVerificationAsync(string ownerId, string authKeyBase64)
    {
        using var request = CreateRequest(HttpMethod.Post, "/storage/resend-verification");
        request.Content = JsonContent(new
        {
            owner_id = ownerId,
            auth_key = authKeyBase64
        });

        await SendRequestAsync<StorageSuccessResult>(request);
    }

    public async Task<PutItemResult> PutItemAsync(string dataKey, byte[] ciphertext, string contentType = "app-data")
    {
        using var request = CreateRequest(HttpMethod.Post, "/storage/put");
        request.Content = JsonContent(new
        {
            data_key = dataKey,
            ciphertext = Convert.ToBase64String(ciphertext),
            content_type = contentType
        });

        return await SendRequestAsync<PutItemResult>(request);
    }

    public async Task<GetItemResult?> GetItemAsync(string dataKey)
    {
        using var request = CreateRequest(HttpMethod.Get, $"/storage/get?data_key={Uri.EscapeDataString(dataKey)}");
        using var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        // A missing data key comes back as null, as in GetSaltAsync.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            throw BuildError(response.StatusCode, content);
        }

        if (string.IsNullOrEmpty(content)) return null;
        return JsonSerializer.Deserialize<GetItemResult>(content, _jsonOptions);
    }

    public async Task<ListItemsResult> ListItemsAsync()
    {
        using var request = CreateRequest(HttpMethod.Get, "/storage/list");
        return await SendRequestAsync<ListItemsResult>(request);
    }

    public async Task DeleteItemAsync(string dataKey)
    {
        using var request = CreateRequest(HttpMethod.Post, "/storage/delete");
        request.Content = JsonContent(new
        {
            data_key = dataKey
        });

        await SendRequestAsync<StorageSuccessResult>(request);
    }

    // -------------------------------------------------------------------
    //  Internals
    // -------------------------------------------------------------------

    private static StringContent JsonContent(object payload)
    {
        // Serialized without _jsonOptions, so the anonymous objects' snake_case names such as
        // owner_id are sent exactly as written.
        return new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string endpoint)
    {
        var req = new HttpRequestMessage(method, _baseUrl + "/wp-json/appcontrolcenter/v1" + endpoint);
        req.Headers.Add("X-ACC-Key", _apiKey);

        // Read on every request; when it is null or empty the header is left out.
        var installToken = InstallTokenProvider.Current;
        if (!string.IsNullOrEmpty(installToken))
        {
            req.Headers.Add("X-ACC-Install-Token", installToken);
        }

        if (!string.IsNullOrEmpty(StorageToken))
        {
            req.Headers.Add("X-ACC-Storage-Token", StorageToken);
        }

        req.Headers.Add("User-Agent", "StorageClient/1.0");

        return req;
    }

    private async Task<T?> SendRequestAsync<T>(HttpRequestMessage request)
    {
        // The request is owned and disposed by each caller's using declaration; only the response
        // is disposed here.
        using var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw BuildError(response.StatusCode, content);
        }

        // An empty 2xx body yields default, which is null for every result class used here.
        if (string.IsNullOrEmpty(content)) return default;

        try
        {
            return JsonSerializer.Deserialize<T>(content, _jsonOptions);
        }
        catch (JsonException ex)
        {
            // Parse failures become a plain HttpRequestException without a status code, so callers
            // can tell them apart from StorageApiException.
            throw new HttpRequestException("Failed to parse API response.", ex);
        }
    }

    private StorageApiException BuildError(HttpStatusCode statusCode, string content)
    {
        try
        {
            // When the body parses but has no error field, the message falls back to the raw
            // content. A 403 with the non-JSON body "Forbidden" goes to the catch and reads "API
            // Error 403: Forbidden"; an empty body also throws JsonException and gives "API Error
            // 500: " for a 500.
            var error = JsonSerializer.Deserialize<ErrorResponse>(content, _jsonOptions);
            return new StorageApiException(statusCode, error?.Error, $"API Error {(int)statusCode}: {(error?.Error ?? content)}");
        }
        catch (JsonException)
        {
            return new StorageApiException(statusCode, null, $"API Error {(int)statusCode}: {content}");
        }
    }
}
