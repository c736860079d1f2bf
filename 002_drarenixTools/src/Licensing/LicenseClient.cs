/*
 * Wraps a licensing HTTP API. Each request method builds its message through CreateRequest,
 * attaches a JSON body from JsonContent and hands it to SendRequestAsync. SendRequestAsync sends
 * it, turns non-success statuses into LicenseApiException via BuildError, and deserializes the
 * body into one of the result classes declared below. Every request carries the API key header,
 * plus the install token and pool token when those are non-empty. PoolToken is shared mutable
 * state: once a pool method stores a token, every later request from the same instance sends it
 * until it is overwritten.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace drarenix.Tools.Licensing
{
    public sealed class LicenseClient
    {
        /// <summary>
        /// Owned per instance and reused for every call; its 20-second timeout applies to each
        /// request, and a request that runs longer is cancelled.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Stored without trailing slashes, so appending the route prefix never produces a double
        /// slash.
        /// </summary>
        private readonly string _baseUrl;
        private readonly string _apiKey;
        /// <summary>
        /// Case-insensitive matching applies to deserialization only; outgoing payloads are
        /// serialized without these options, so anonymous-type property names go out exactly as
        /// written.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;

        /// <summary>
        /// Read by CreateRequest at the moment a request is built, so it must be set before
        /// CreateRequest is called to affect that request.
        /// </summary>
        public string? PoolToken { get; set; }

        /// <summary>
        /// A null apiKey throws, but an empty one is accepted and sent as an empty header value.
        /// </summary>
        public LicenseClient(string baseUrl, string apiKey)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) throw new ArgumentException("Base URL cannot be empty.", nameof(baseUrl));
            // TrimEnd removes every trailing slash, so "base//" and "base/" both become "base".
            _baseUrl = baseUrl.TrimEnd('/');
            _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        }

        public async Task<LicenseStatusResult> ActivateAsync(string licenseKey, string deviceId, string deviceName)
        {
            using var request = CreateRequest(HttpMethod.Post, "/licenses/paddle/activate");
            // The anonymous type's snake_case member names become the JSON keys verbatim.
            request.Content = JsonContent(new { license_key = licenseKey, device_id = deviceId, device_name = deviceName });
            return await SendRequestAsync<LicenseStatusResult>(request);
        }

        public async Task<LicenseStatusResult> ValidateAsync(string licenseKey, string deviceId)
        {
            using var request = CreateRequest(HttpMethod.Post, "/licenses/paddle/validate");
            request.Content = JsonContent(new { license_key = licenseKey, device_id = deviceId });
            return await SendRequestAsync<LicenseStatusResult>(request);
        }

        public async Task<LicenseStatusResult> ActivatePortableAsync(string licenseKey, string deviceId)
        {
            // Unlike ValidateAsync, this posts to the route without the paddle segment while
            // sending the same two fields.
            using var request = CreateRequest(HttpMethod.Post, "/licenses/validate");
            request.Content = JsonContent(new { license_key = licenseKey, device_id = deviceId });
            return await SendRequestAsync<LicenseStatusResult>(request);
        }

        public async Task<DeactivateResult> DeactivateAsync(string licenseKey, string deviceId)
        {
            using var request = CreateRequest(HttpMethod.Post, "/licenses/paddle/deactivate");
            request.Content = JsonContent(new { license_key = licenseKey, device_id = deviceId });
            return await SendRequestAsync<DeactivateResult>(request);
        }

        public async Task<LicensePortalSessionResult> CreatePortalSessionAsync(string licenseKey, string deviceId)
        {
            using var request = CreateRequest(HttpMethod.Post, "/licenses/paddle/portal-session");
            request.Content = JsonContent(new { license_key = licenseKey, device_id = deviceId });
            return await SendRequestAsync<LicensePortalSessionResult>(request);
        }

        internal async Task<ClaimFromStoreResult> ClaimFromStoreAsync(string email)
        {
            // Shares its route with RequestStorePoolClaimAsync; only the body and the expected
            // result type differ.
            using var request = CreateRequest(HttpMethod.Post, "/licenses/paddle/claim-from-store");
            request.Content = JsonContent(new { email });
            return await SendRequestAsync<ClaimFromStoreResult>(request);
        }

        internal async Task ConfirmClaimFromStoreAsync(string email, string code)
        {
            using var request = CreateRequest(HttpMethod.Post, "/licenses/paddle/claim-from-store/verify");
            request.Content = JsonContent(new { email, code });
            // The body is parsed as a JsonElement only to surface malformed JSON; the value is
            // discarded.
            await SendRequestAsync<JsonElement>(request);
        }

        internal async Task<GeneratedLicenseKeyResult> GeneratePortableKeyFromPoolAsync(string poolToken)
        {
            // Assigned before CreateRequest so the pool-token header is on this request, and it
            // stays set for all later requests on this instance.
            PoolToken = poolToken;
            using var request = CreateRequest(HttpMethod.Post, "/licenses/generate-key");
            // An empty anonymous object serializes to "{}", so the request still carries a JSON
            // body.
            request.Content = JsonContent(new { });
            return await SendRequestAsync<GeneratedLicenseKeyResult>(request);
        }

        internal async Task<LicensePoolClaimResult> RequestStorePoolClaimAsync(string email, string storeUserId, string deviceName, int appId)
        {
            using var request = CreateRequest(HttpMethod.Post, "/licenses/paddle/claim-from-store");
            // storeUserId goes out twice, under "storeUserId" and "user_id", with the same value.
            request.Content = JsonContent(new
            {
                appId,
                email,
                storeUserId,
                user_id = storeUserId,
                deviceName
            });
            return await SendRequestAsync<LicensePoolClaimResult>(request);
        }

        internal async Task<LicensePoolClaimResult> CreatePoolAsync(string storeUserId, string deviceName, int appId, string email = "", string licenseKey = "")
        {
            using var request = CreateRequest(HttpMethod.Post, "/licenses/create-pool");
            // The license key is sent under four spellings with one value; with the defaults,
            // email and every key field are empty strings rather than absent.
            request.Content = JsonContent(new
            {
                appId,
                storeUserId,
                user_id = storeUserId,
                email,
                licenseKey,
                license_key = licenseKey,
                licenceKey = licenseKey,
                licence_key = licenseKey,
                deviceName
            });
            return await SendRequestAsync<LicensePoolClaimResult>(request);
        }

        /// <summary>
        /// The code defaults to an empty string, which is still sent as a "code" field.
        /// </summary>
        internal async Task<LicensePoolClaimResult> ReissuePoolTokenAsync(string storeUserId, string code = "")
        {
            using var request = CreateRequest(HttpMethod.Post, "/licenses/reissue-pool-token");
            request.Content = JsonContent(new
            {
                storeUserId,
                user_id = storeUserId,
                code
            });
            return await SendRequestAsync<LicensePoolClaimResult>(request);
        }

        internal async Task VerifyPoolEmailAsync(string poolToken, string code)
        {
            PoolToken = poolToken;
            using var request = CreateRequest(HttpMethod.Post, "/licenses/verify-email");
            request.Content = JsonContent(new { code });
            await SendRequestAsync<JsonElement>(request);
        }

        internal async Task ResendPoolEmailAsync(string poolToken)
        {
            PoolToken = poolToken;
            using var request = CreateRequest(HttpMethod.Post, "/licenses/resend-email");
            request.Content = JsonContent(new { });
            await SendRequestAsync<JsonElement>(request);
        }

        internal async Task<LicensePoolClaimResult> VerifyStorePoolClaimAsync(string email, string code, string storeUserId, string deviceName, int appId)
        {
            // Same route as ConfirmClaimFromStoreAsync, but this overload adds store and device
            // fields and parses the response into a pool claim result.
            using var request = CreateRequest(HttpMethod.Post, "/licenses/paddle/claim-from-store/verify");
            request.Content = JsonContent(new
            {
                appId,
                email,
                code,
                storeUserId,
                user_id = storeUserId,
                deviceName
            });
            return await SendRequestAsync<LicensePoolClaimResult>(request);
        }

        internal async Task RevokeIssuedKeyFromPoolAsync(string poolToken, int keyId)
        {
            PoolToken = poolToken;
            using var request = CreateRequest(HttpMethod.Post, "/licenses/revoke-key");
            // keyId is sent as a JSON number, not a string.
            request.Content = JsonContent(new { keyId });
            await SendRequestAsync<JsonElement>(request);
        }

        internal async Task SelfRevokeAsync(string licenseKey, string deviceId, int appId)
        {
            using var request = CreateRequest(HttpMethod.Post, "/licenses/self-revoke");
            // License key and device id are each sent under both camelCase and snake_case names.
            request.Content = JsonContent(new
            {
                appId,
                licenseKey,
                license_key = licenseKey,
                deviceId,
                device_id = deviceId
            });
            await SendRequestAsync<JsonElement>(request);
        }

        public async Task RequestRecoveryAsync(string email)
        {
            using var request = CreateRequest(HttpMethod.Post, "/licenses/paddle/recover/request");
            request.Content = JsonContent(new { email });
            await SendRequestAsync<JsonElement>(request);
        }

        public async Task<RecoveredLicense[]> ConfirmRecoveryAsync(string email, string code)
        {
            using var request = CreateRequest(HttpMethod.Post, "/licenses/paddle/recover/confirm");
            request.Content = JsonContent(new { email, code });
            var result = await SendRequestAsync<RecoveryConfirmResult>(request);
            // Falls back to an empty array in two cases: an empty response body yields a null
            // result, and an explicit "licenses": null yields a null array.
            return result?.Licenses ?? Array.Empty<RecoveredLicense>();
        }

        public async Task<PurchaseOptionsResult> GetPurchaseOptionsAsync(string provider = "stripe", string environment = "live", string language = "de")
        {
            // Each parameter is clamped to a two-value set: provider "Paddle" becomes "paddle" but
            // any other value, including null, becomes "stripe"; "TEST" becomes "test" and
            // anything else "live"; "EN" becomes "en" and anything else, such as "fr", becomes
            // "de".
            provider = string.Equals(provider, "paddle", StringComparison.OrdinalIgnoreCase) ? "paddle" : "stripe";
            environment = string.Equals(environment, "test", StringComparison.OrdinalIgnoreCase) ? "test" : "live";
            language = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";

            // Escaping is applied even though the normalized values are plain letters, so the
            // query string stays well-formed if the allowed sets change.
            using var request = CreateRequest(
                HttpMethod.Get,
                $"/purchase-options?provider={Uri.EscapeDataString(provider)}&environment={Uri.EscapeDataString(environment)}&lang={Uri.EscapeDataString(language)}");
            return await SendRequestAsync<PurchaseOptionsResult>(request);
        }

        public async Task<string?> CreateStripeCheckoutSessionAsync(PurchaseOption option, string? successUrl = null, string? cancelUrl = null)
        {
            // Returns null without any network call when there is no option or no price id to
            // check out.
            if (option is null || string.IsNullOrWhiteSpace(option.ProviderPriceId)) return null;

            using var request = CreateRequest(HttpMethod.Post, "/stripe/checkout-session");
            // Zero or negative payload values are replaced: an AppId of 0 uses the configured
            // AppId, a Quantity of 0 becomes 1, and a blank environment becomes "live". Null
            // return URLs are sent as empty strings.
            request.Content = JsonContent(new
            {
                appId = option.CheckoutPayload.AppId > 0 ? option.CheckoutPayload.AppId : AppControlCenterConfiguration.AppId,
                priceId = option.ProviderPriceId,
                environment = string.IsNullOrWhiteSpace(option.Environment) ? "live" : option.Environment,
                quantity = option.CheckoutPayload.Quantity > 0 ? option.CheckoutPayload.Quantity : 1,
                successUrl = successUrl ?? string.Empty,
                cancelUrl = cancelUrl ?? string.Empty
            });
            var result = await SendRequestAsync<StripeCheckoutSessionResult>(request);
            // A missing or whitespace-only URL in the response is reported as null, so callers
            // only need one null check.
            return string.IsNullOrWhiteSpace(result?.Url) ? null : result.Url;
        }

        private static StringContent JsonContent(object payload)
        {
            // Serializes with default options, so member names are neither renamed nor
            // case-adjusted.
            return new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string endpoint)
        {
            // Every endpoint is appended to the base URL plus a fixed API prefix, e.g.
            // "/licenses/validate" becomes base +
            // "/wp-json/appcontrolcenter/v1/licenses/validate".
            var request = new HttpRequestMessage(method, _baseUrl + "/wp-json/appcontrolcenter/v1" + endpoint);
            request.Headers.Add("X-ACC-Key", _apiKey);
            // The optional headers are added only when their values are non-empty at build time; a
            // null or empty token omits the header entirely.
            if (!string.IsNullOrEmpty(InstallTokenProvider.Current))
                request.Headers.Add("X-ACC-Install-Token", InstallTokenProvider.Current);
            if (!string.IsNullOrEmpty(PoolToken))
                request.Headers.Add("X-PCList-Pool-Token", PoolToken);
            request.Headers.Add("User-Agent", "LicenseClient/1.0");
            return request;
        }

        private async Task<T> SendRequestAsync<T>(HttpRequestMessage request)
        {
            // The whole body is read as a string before the status is checked, so error bodies are
            // available to BuildError.
            using var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode) throw BuildError(response.StatusCode, content);

            // An empty success body yields default(T): null for the class result types and a
            // default JsonElement for the fire-and-forget calls.
            if (string.IsNullOrEmpty(content)) return default!;

            // Malformed JSON is rethrown as HttpRequestException with the parse error as inner
            // exception, so callers see a transport-style failure rather than a JsonException.
            try { return JsonSerializer.Deserialize<T>(content, _jsonOptions)!; }
            catch (JsonException ex) { throw new HttpRequestException("Failed to parse API response.", ex); }
        }

        /// <summary>
        /// For a 403 with body {"error":"invalid_key"}, this produces "API Error 403: invalid_key"
        /// with Error set. Valid JSON lacking that field puts the raw body in the message. An empty
        /// or non-JSON body makes Deserialize throw, and the fallback embeds the raw content with a
        /// null error.
        /// </summary>
        private LicenseApiException BuildError(HttpStatusCode statusCode, string content)
        {
            try { var e = JsonSerializer.Deserialize<ErrorResponse>(content, _jsonOptions); return new LicenseApiException(statusCode, e?.Error, $"API Error {(int)statusCode}: {e?.Error ?? content}"); }
            catch (JsonException) { return new LicenseApiException(statusCode, null, $"API Error {(int)statusCode}: {content}"); }
        }
    }

    public sealed class RecoveredLicense
    {
        [JsonPropertyName("app_name")] public string AppName { get; set; } = "";
        [JsonPropertyName("license_key")] public string LicenseKey { get; set; } = "";
        /// <summary>
        /// Keeps "one_time" when the response omits license_type, because only properties present
        /// in the JSON are overwritten.
        /// </summary>
        [JsonPropertyName("license_type")] public string LicenseType { get; set; } = "one_time";
        [JsonPropertyName("expires_at")] public DateTime? ExpiresAt { get; set; }
    }

    internal sealed class RecoveryConfirmResult
    {
        [JsonPropertyName("licenses")] public RecoveredLicense[] Licenses { get; set; } = Array.Empty<RecoveredLicense>();
    }

    internal sealed class ClaimFromStoreResult
    {
        [JsonPropertyName("license_key")] public string LicenseKey { get; set; } = "";
        [JsonPropertyName("license_type")] public string LicenseType { get; set; } = "one_time";
        [JsonPropertyName("total_slots")] public int TotalSlots { get; set; }
        [JsonPropertyName("email_verification_required")] public bool EmailVerificationRequired { get; set; }
    }

    /// <summary>
    /// Pairs an outcome with an optional license key that defaults to null.
    /// </summary>
    public sealed record StoreClaimResult(StoreClaimOutcome Outcome, string? LicenseKey = null);

    public sealed class PurchaseOption
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("plan_id")] public string PlanId { get; set; } = "";
        [JsonPropertyName("plan_name")] public string PlanName { get; set; } = "";
        [JsonPropertyName("display_name")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("price_label")] public string PriceLabel { get; set; } = "";
        [JsonPropertyName("display_description")] public string DisplayDescription { get; set; } = "";
        [JsonPropertyName("description")] public string Description { get; set; } = "";
        [JsonPropertyName("short_description")] public string ShortDescription { get; set; } = "";
        [JsonPropertyName("provider")] public string Provider { get; set; } = "stripe";
        [JsonPropertyName("environment")] public string Environment { get; set; } = "live";
        [JsonPropertyName("provider_price_id")] public string ProviderPriceId { get; set; } = "";
        [JsonPropertyName("grant_type")] public string GrantType { get; set; } = "license";
        [JsonPropertyName("license_type")] public string LicenseType { get; set; } = "one_time";
        [JsonPropertyName("slots")] public int Slots { get; set; }
        [JsonPropertyName("checkout_endpoint")] public string CheckoutEndpoint { get; set; } = "";
        [JsonPropertyName("checkout_method")] public string CheckoutMethod { get; set; } = "";
        [JsonPropertyName("checkout_payload")] public PurchaseCheckoutPayload CheckoutPayload { get; set; } = new();
        /// <summary>
        /// Falls back from DisplayName to PlanName to PlanId, skipping whitespace-only values.
        /// </summary>
        [JsonIgnore] public string Title => string.IsNullOrWhiteSpace(DisplayName) ? string.IsNullOrWhiteSpace(PlanName) ? PlanId : PlanName : DisplayName;
        /// <summary>
        /// Multi-line labels join parts with "\n". Title "Pro", price "9 €" and no details give
        /// "Pro · 9 €"; adding details "3 devices" gives "Pro\n3 devices\n9 €". With no price the
        /// label is the title plus details if present. With a price but a blank title, only the
        /// price is shown, even when details exist.
        /// </summary>
        [JsonIgnore] public string ButtonLabel
        {
            get
            {
                var title = Title;
                var desc = Details;
                if (string.IsNullOrWhiteSpace(PriceLabel)) return string.IsNullOrWhiteSpace(desc) ? title : $"{title}\n{desc}";
                if (string.IsNullOrWhiteSpace(title)) return PriceLabel;
                return string.IsNullOrWhiteSpace(desc) ? $"{title} · {PriceLabel}" : $"{title}\n{desc}\n{PriceLabel}";
            }
        }
        /// <summary>
        /// Falls back from DisplayDescription to Description to ShortDescription, skipping
        /// whitespace-only values.
        /// </summary>
        [JsonIgnore] public string Details => string.IsNullOrWhiteSpace(DisplayDescription) ? string.IsNullOrWhiteSpace(Description) ? ShortDescription : Description : DisplayDescription;
    }

    public sealed class LicenseStatusResult
    {
        [JsonPropertyName("valid")] public bool Valid { get; set; }
        [JsonPropertyName("reason")] public string? Reason { get; set; }
        [JsonPropertyName("license_type")] public string LicenseType { get; set; } = "one_time";
        [JsonPropertyName("plan_id")] public string PlanId { get; set; } = "";
        [JsonPropertyName("plan_name")] public string PlanName { get; set; } = "";
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("expires_at")] public DateTime? ExpiresAt { get; set; }
        [JsonPropertyName("billing_next_at")] public DateTime? BillingNextAt { get; set; }
        /// <summary>
        /// Defaults to an empty array, so it is non-null when the field is absent; an explicit JSON
        /// null can still set it to null.
        /// </summary>
        [JsonPropertyName("addon_ids")] public string[] AddonIds { get; set; } = Array.Empty<string>();
        [JsonPropertyName("total_slots")] public int TotalSlots { get; set; }
        [JsonPropertyName("used_slots")] public int UsedSlots { get; set; }
        [JsonPropertyName("paddle_subscription_id")] public string PaddleSubscriptionId { get; set; } = "";
        [JsonPropertyName("paddle_management_available")] public bool PaddleManagementAvailable { get; set; }
    }

    public sealed class LicensePoolClaimResult
    {
        /// <summary>
        /// Token and key each arrive under two possible JSON names (pool_token/token,
        /// license_key/key); whichever the server omits keeps its empty-string default.
        /// </summary>
        [JsonPropertyName("pool_token")] public string PoolToken { get; set; } = "";
        [JsonPropertyName("token")] public string Token { get; set; } = "";
        [JsonPropertyName("license_key")] public string LicenseKey { get; set; } = "";
        [JsonPropertyName("key")] public string Key { get; set; } = "";
        [JsonPropertyName("total_slots")] public int TotalSlots { get; set; }
        [JsonPropertyName("used_slots")] public int UsedSlots { get; set; }
        [JsonPropertyName("email_verification_required")] public bool EmailVerificationRequired { get; set; }
    }

    public sealed class GeneratedLicenseKeyResult
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("license_key")] public string LicenseKey { get; set; } = "";
        [JsonPropertyName("key")] public string Key { get; set; } = "";
        [JsonPropertyName("generated_license_key")] public string GeneratedLicenseKey { get; set; } = "";
        [JsonPropertyName("portable_license_key")] public string PortableLicenseKey { get; set; } = "";
        [JsonPropertyName("child_license_key")] public string ChildLicenseKey { get; set; } = "";
        /// <summary>
        /// Collects every JSON member not mapped to a property above, so key fields under other
        /// names remain reachable.
        /// </summary>
        [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public sealed class LicensePortalSessionResult
    {
        [JsonPropertyName("url")] public string Url { get; set; } = "";
    }

    public sealed class DeactivateResult
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
    }

    public sealed class PurchaseOptionsResult
    {
        [JsonPropertyName("available")] public bool Available { get; set; }
        /// <summary>
        /// Empty when the field is absent, so callers can iterate without a null check in that
        /// case.
        /// </summary>
        [JsonPropertyName("options")] public PurchaseOption[] Options { get; set; } = Array.Empty<PurchaseOption>();
        [JsonPropertyName("privacy_url")] public string? PrivacyUrl { get; set; }
        [JsonPropertyName("terms_url")] public string? TermsUrl { get; set; }
        [JsonPropertyName("withdrawal_url")] public string? WithdrawalUrl { get; set; }
    }

    public sealed class PurchaseCheckoutPayload
    {
        /// <summary>
        /// A value of 0 or less is treated by CreateStripeCheckoutSessionAsync as unset and
        /// replaced by the configured AppId; the same applies to Quantity, which becomes 1.
        /// </summary>
        [JsonPropertyName("app_id")] public int AppId { get; set; }
        [JsonPropertyName("quantity")] public int Quantity { get; set; }
    }

    internal sealed class StripeCheckoutSessionResult
    {
        [JsonPropertyName("url")] public string Url { get; set; } = "";
    }
}
