/*
 * Wraps a sync server's REST API for grouping devices, pairing a new device by exchanging
 * ephemeral public keys and a wrapped group key, and relaying encrypted messages by sequence
 * number. Each public method builds a request through CreateRequest, which joins the base URL with
 * a fixed API path prefix and adds the API key plus the optional install and device tokens. Most
 * then send it through SendRequestAsync, which turns non-success statuses into
 * DeviceSyncApiException via BuildError and deserializes the body. PollMessagesAsync reads its own
 * response so that a 410 status becomes a resync flag instead of an error. DeviceToken is mutable
 * state shared by every later request, and the client never assigns it itself.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace drarenix.Tools.Sync
{
    /// <summary>
    /// Keeps the HTTP status of a failed call in the StatusCode inherited from
    /// HttpRequestException, so callers can branch on it while still catching the base type.
    /// </summary>
    public sealed class DeviceSyncApiException : HttpRequestException
    {
        public DeviceSyncApiException(HttpStatusCode statusCode, string message)
            : base(message, null, statusCode)
        {
        }
    }

    public sealed class DeviceSyncClient
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly string _apiKey;
        /// <summary>
        /// Used only for reading responses; request bodies go through JsonContent with default
        /// options, so anonymous-object names such as device_id are sent exactly as written.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;

        /// <summary>
        /// Sent as a header on every later request when non-empty; it stays null until the caller
        /// sets it, for example from a registration result.
        /// </summary>
        public string? DeviceToken { get; set; }

        public DeviceSyncClient(string baseUrl, string apiKey)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new ArgumentException("Base URL cannot be empty.", nameof(baseUrl));

            // Trailing slashes are trimmed so CreateRequest can append a path that begins with "/"
            // without producing a double slash.
            _baseUrl = baseUrl.TrimEnd('/');
            // Only null is rejected here; an empty or whitespace key is accepted and still sent as
            // a header.
            _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));

            _httpClient = new HttpClient();
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
        }

        /// <summary>
        /// A null ownerId is still written into the body as a JSON null, because the default
        /// serializer options keep null properties.
        /// </summary>
        public async Task<DeviceRegistrationResult> CreateGroupAsync(string deviceId, string deviceLabel, string email, string? ownerId = null)
        {
            using var request = CreateRequest(HttpMethod.Post, "/sync/create-group");
            request.Content = JsonContent(new
            {
                device_id = deviceId,
                device_label = deviceLabel,
                owner_id = ownerId,
                email
            });

            return await SendRequestAsync<DeviceRegistrationResult>(request);
        }

        /// <summary>
        /// Only the status code decides success here; the parsed SuccessResult is discarded, so a
        /// 2xx body with success false completes without error.
        /// </summary>
        public async Task VerifyGroupEmailAsync(string code)
        {
            using var request = CreateRequest(HttpMethod.Post, "/sync/verify-email");
            request.Content = JsonContent(new { code });
            await SendRequestAsync<SuccessResult>(request);
        }

        public async Task ResendGroupEmailAsync()
        {
            using var request = CreateRequest(HttpMethod.Post, "/sync/resend-email");
            // An empty anonymous object serializes to "{}", so the POST still carries a JSON body.
            request.Content = JsonContent(new { });
            await SendRequestAsync<SuccessResult>(request);
        }

        /// <summary>
        /// The optional device, label and email fields are always serialized, as null when omitted;
        /// the result may carry a device token and id, which are nullable.
        /// </summary>
        public async Task<StartPairingResult> StartPairingAsync(
            string ephemeralPublicKeyBase64,
            bool createNewGroup = false,
            string? deviceId = null,
            string? deviceLabel = null,
            string? ownerEmail = null)
        {
            using var request = CreateRequest(HttpMethod.Post, "/sync/pairing/start");
            request.Content = JsonContent(new
            {
                ephemeral_public_key = ephemeralPublicKeyBase64,
                create_new_group = createNewGroup,
                device_id = deviceId,
                device_label = deviceLabel,
                owner_email = ownerEmail
            });
            return await SendRequestAsync<StartPairingResult>(request);
        }

        /// <summary>
        /// Sends the joining device's ephemeral public key into an existing session; the result
        /// holds the initiator's public key in return.
        /// </summary>
        public async Task<JoinPairingResult> JoinPairingAsync(string sessionToken, string ephemeralPublicKeyBase64)
        {
            using var request = CreateRequest(HttpMethod.Post, "/sync/pairing/join");
            request.Content = JsonContent(new
            {
                session_token = sessionToken,
                ephemeral_public_key = ephemeralPublicKeyBase64
            });
            return await SendRequestAsync<JoinPairingResult>(request);
        }

        public async Task<PairingStatusResult> GetPairingStatusAsync(string sessionToken)
        {
            // The token is percent-escaped because it travels in the query string; a "+" becomes
            // %2B and is not read as a space.
            using var request = CreateRequest(HttpMethod.Get, $"/sync/pairing/status?session_token={Uri.EscapeDataString(sessionToken)}");
            return await SendRequestAsync<PairingStatusResult>(request);
        }

        /// <summary>
        /// The group key arrives already wrapped and Base64-encoded by the caller; this call only
        /// uploads it against the session.
        /// </summary>
        public async Task DeliverWrappedKeyAsync(string sessionToken, string wrappedGroupKeyBase64)
        {
            using var request = CreateRequest(HttpMethod.Post, "/sync/pairing/deliver-key");
            request.Content = JsonContent(new
            {
                session_token = sessionToken,
                wrapped_group_key = wrappedGroupKeyBase64
            });
            await SendRequestAsync<SuccessResult>(request);
        }

        /// <summary>
        /// WrappedGroupKey stays null when the response omits it, so callers check it together with
        /// Status.
        /// </summary>
        public async Task<CollectKeyResult> CollectWrappedKeyAsync(string sessionToken)
        {
            using var request = CreateRequest(HttpMethod.Get, $"/sync/pairing/collect?session_token={Uri.EscapeDataString(sessionToken)}");
            return await SendRequestAsync<CollectKeyResult>(request);
        }

        public async Task<DeviceRegistrationResult> FinalizePairingAsync(string sessionToken, string deviceId, string deviceLabel)
        {
            using var request = CreateRequest(HttpMethod.Post, "/sync/pairing/finalize");
            request.Content = JsonContent(new
            {
                session_token = sessionToken,
                device_id = deviceId,
                device_label = deviceLabel
            });
            return await SendRequestAsync<DeviceRegistrationResult>(request);
        }

        /// <summary>
        /// Ciphertext is Base64-encoded for the JSON body; 3 bytes become 4 characters, 4 bytes
        /// become 8 with padding. The result carries the sequence number the server returns.
        /// </summary>
        public async Task<PublishMessageResult> PublishMessageAsync(byte[] ciphertext, string contentType = "app-data")
        {
            using var request = CreateRequest(HttpMethod.Post, "/sync/messages");
            request.Content = JsonContent(new
            {
                ciphertext = Convert.ToBase64String(ciphertext),
                content_type = contentType
            });
            return await SendRequestAsync<PublishMessageResult>(request);
        }

        /// <summary>
        /// Returns messages with sequence numbers above afterSeq, at most limit of them. It
        /// bypasses SendRequestAsync so a 410 response can be reported rather than thrown.
        /// </summary>
        public async Task<PollMessagesResult> PollMessagesAsync(long afterSeq, int limit = 200)
        {
            using var request = CreateRequest(HttpMethod.Get, $"/sync/messages?after_seq={afterSeq}&limit={limit}");
            using var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            // Checked before the success test, since 410 is not a success status and would
            // otherwise reach BuildError.
            if (response.StatusCode == HttpStatusCode.Gone)
                return new PollMessagesResult { ResyncRequired = true };
            if (!response.IsSuccessStatusCode)
                throw BuildError(response.StatusCode, content);

            PollMessagesResponse? payload;
            try
            {
                // Unlike SendRequestAsync, an empty body is not special-cased here, so it fails to
                // parse and ends in the HttpRequestException below.
                payload = JsonSerializer.Deserialize<PollMessagesResponse>(content, _jsonOptions);
            }
            catch (JsonException ex)
            {
                throw new HttpRequestException("Failed to parse API response.", ex);
            }
            // A JSON null body yields no messages and keeps LatestSeq at afterSeq, so feeding
            // LatestSeq into the next poll never moves it backwards.
            return new PollMessagesResult
            {
                Messages = payload?.Messages ?? Array.Empty<SyncMessageItem>(),
                LatestSeq = payload?.LatestSeq ?? afterSeq
            };
        }

        public async Task AckMessagesAsync(long seq)
        {
            using var request = CreateRequest(HttpMethod.Post, "/sync/ack");
            request.Content = JsonContent(new { seq });
            await SendRequestAsync<SuccessResult>(request);
        }

        public async Task RevokeDeviceAsync(string deviceIdToRevoke)
        {
            using var request = CreateRequest(HttpMethod.Post, "/sync/devices/revoke");
            request.Content = JsonContent(new { device_id = deviceIdToRevoke });
            await SendRequestAsync<SuccessResult>(request);
        }

        /// <summary>
        /// Unlike the other success-only calls, this returns the parsed result, which is null when
        /// the server sends an empty body.
        /// </summary>
        public async Task<SuccessResult?> LeaveCurrentDeviceAsync()
        {
            using var request = CreateRequest(HttpMethod.Post, "/sync/devices/leave");
            request.Content = JsonContent(new { });
            return await SendRequestAsync<SuccessResult>(request);
        }

        /// <summary>
        /// UTF-8 with an application/json content type; default serializer options keep property
        /// names as written and include nulls.
        /// </summary>
        private static StringContent JsonContent(object payload) =>
            new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

        /// <summary>
        /// The endpoint must begin with "/" since it is appended directly after the fixed path
        /// prefix. InstallTokenProvider.Current and DeviceToken are read per request, so changes
        /// apply from the next call.
        /// </summary>
        private HttpRequestMessage CreateRequest(HttpMethod method, string endpoint)
        {
            var fullUrl = $"{_baseUrl}/wp-json/appcontrolcenter/v1{endpoint}";
            var request = new HttpRequestMessage(method, fullUrl);
            request.Headers.Add("X-ACC-Key", _apiKey);
            // Optional tokens are left out when null or empty rather than sent as blank headers.
            if (!string.IsNullOrEmpty(InstallTokenProvider.Current))
                request.Headers.Add("X-ACC-Install-Token", InstallTokenProvider.Current);
            if (!string.IsNullOrEmpty(DeviceToken))
                request.Headers.Add("X-ACC-Device-Token", DeviceToken);
            request.Headers.Add("User-Agent", "DeviceSyncClient/1.0");
            return request;
        }

        /// <summary>
        /// The body is read as a string before the status check so BuildError can include the
        /// server's message. A successful empty body returns default, null for these reference
        /// types, instead of failing to parse.
        /// </summary>
        private async Task<T?> SendRequestAsync<T>(HttpRequestMessage request)
        {
            using var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw BuildError(response.StatusCode, content);

            if (string.IsNullOrEmpty(content))
                return default;

            try
            {
                return JsonSerializer.Deserialize<T>(content, _jsonOptions);
            }
            catch (JsonException ex)
            {
                // Parse failures become HttpRequestException with the JSON error kept as the inner
                // exception, so callers catch one exception type for all failures.
                throw new HttpRequestException("Failed to parse API response.", ex);
            }
        }

        /// <summary>
        /// Returns rather than throws so call sites can write "throw BuildError(...)". If the body
        /// parses to an Error of X with status 403, the message is "API Error 403: X"; a body that
        /// is not JSON, such as an empty one, or that lacks that field falls back to the raw body
        /// text.
        /// </summary>
        private HttpRequestException BuildError(HttpStatusCode statusCode, string content)
        {
            try
            {
                var err = JsonSerializer.Deserialize<ErrorResponse>(content, _jsonOptions);
                return new DeviceSyncApiException(statusCode, $"API Error {(int)statusCode}: {err?.Error ?? content}");
            }
            catch (JsonException)
            {
                return new DeviceSyncApiException(statusCode, $"API Error {(int)statusCode}: {content}");
            }
        }
    }
}
