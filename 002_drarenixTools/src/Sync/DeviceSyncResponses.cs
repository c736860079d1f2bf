/*
 * Defines the JSON shapes the sync client reads back from the server, with JsonPropertyName
 * mapping the snake_case wire names onto properties; the client's camel-case policy alone would
 * look for names such as deviceToken and miss them. Non-nullable string properties default to
 * empty strings, so a missing field reads as "" rather than null, while nullable ones stay null
 * when absent. PollMessagesResponse is internal and is parsed only by PollMessagesAsync, which
 * copies it into the public PollMessagesResult.
 */
using System;
using System.Text.Json.Serialization;

namespace drarenix.Tools.Sync
{
    public sealed class DeviceRegistrationResult
    {
        [JsonPropertyName("device_token")]
        public string DeviceToken { get; set; } = "";

        [JsonPropertyName("device_id")]
        public string DeviceId { get; set; } = "";

        [JsonPropertyName("email_verification_required")]
        public bool EmailVerificationRequired { get; set; }
    }

    public sealed class StartPairingResult
    {
        [JsonPropertyName("session_token")]
        public string SessionToken { get; set; } = "";

        /// <summary>
        /// Parsed from an ISO 8601 string; any other format makes the whole response fail to parse.
        /// </summary>
        [JsonPropertyName("expires_at")]
        public DateTime ExpiresAt { get; set; }

        [JsonPropertyName("device_token")]
        public string? DeviceToken { get; set; }

        [JsonPropertyName("device_id")]
        public string? DeviceId { get; set; }

        [JsonPropertyName("email_verification_required")]
        public bool EmailVerificationRequired { get; set; }
    }

    public sealed class JoinPairingResult
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = "";

        [JsonPropertyName("initiator_pubkey")]
        public string InitiatorPubKey { get; set; } = "";
    }

    public sealed class PairingStatusResult
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = "";

        [JsonPropertyName("joiner_pubkey")]
        public string? JoinerPubKey { get; set; }
    }

    public sealed class CollectKeyResult
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = "";

        [JsonPropertyName("wrapped_group_key")]
        public string? WrappedGroupKey { get; set; }
    }

    public sealed class PublishMessageResult
    {
        [JsonPropertyName("seq")]
        public long Seq { get; set; }
    }

    public sealed class SyncMessageItem
    {
        [JsonPropertyName("seq")]
        public long Seq { get; set; }

        [JsonPropertyName("ciphertext")]
        public string Ciphertext { get; set; } = "";

        [JsonPropertyName("content_type")]
        public string ContentType { get; set; } = "";

        [JsonPropertyName("created_at")]
        public DateTime CreatedAt { get; set; }
    }

    internal sealed class PollMessagesResponse
    {
        [JsonPropertyName("latest_seq")]
        public long LatestSeq { get; set; }

        [JsonPropertyName("messages")]
        public SyncMessageItem[] Messages { get; set; } = Array.Empty<SyncMessageItem>();
    }

    /// <summary>
    /// Built by hand rather than deserialized, which is why it has no JSON names.
    /// </summary>
    public sealed class PollMessagesResult
    {
        public SyncMessageItem[] Messages { get; set; } = Array.Empty<SyncMessageItem>();
        public long LatestSeq { get; set; }
        /// <summary>
        /// Set only when the poll endpoint answers 410; Messages is then empty and LatestSeq is 0.
        /// </summary>
        public bool ResyncRequired { get; set; }
    }

    public sealed class SuccessResult
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }
    }
}
