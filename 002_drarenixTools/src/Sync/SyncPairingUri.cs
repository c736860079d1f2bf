using System;
using System.Collections.Generic;
using System.Text;

namespace drarenix.Tools.Sync;

/// <summary>
/// Encodes and parses the <c>pmtools-sync:v1?…</c> URIs embedded in the
/// pairing QR code. The app id travels inside the URI so the receiving
/// device can tell which app a code was made for.
/// </summary>
public static class SyncPairingUri
{
    private const string Scheme = "pmtools-sync:v1";

    /// <summary>
    /// Produces the pairing URI carried by the QR code. All byte payloads
    /// are encoded as base64-url.
    /// </summary>
    public static string Encode(
        int appId,
        string baseUrl,
        string sessionToken,
        byte[] initiatorPublicKeySpki)
    {
        // The base URL is base64url-encoded so its ':' '/' '?' '&' characters cannot break the
        // query string.
        var hostEncoded = SyncCryptography.ToBase64Url(Encoding.UTF8.GetBytes(baseUrl));
        var pkEncoded = SyncCryptography.ToBase64Url(initiatorPublicKeySpki);

        // The session token is inserted as-is, so it must not contain '&' or '='.
        return $"{Scheme}?app={appId}&host={hostEncoded}&s={sessionToken}&pk={pkEncoded}";
    }

    /// <summary>
    /// Attempts to parse a candidate pairing URI. Returns false on any
    /// formatting problem so the caller can surface a friendly error instead
    /// of a stack trace.
    /// </summary>
    public static bool TryParse(string? uriText, out SyncPairingPayload? payload)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(uriText)) return false;
        // The prefix check is ordinal and case-sensitive.
        if (!uriText.StartsWith(Scheme, StringComparison.Ordinal)) return false;

        var questionMarkIndex = uriText.IndexOf('?');
        // A '?' as the final character means an empty query, which is rejected.
        if (questionMarkIndex < 0 || questionMarkIndex == uriText.Length - 1)
        {
            return false;
        }

        var queryString = uriText.Substring(questionMarkIndex + 1);
        var pairs = new Dictionary<string, string>();
        foreach (var pair in queryString.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split is capped at two parts so a value containing '=' stays whole; pairs
            // without '=' are skipped, and a repeated key keeps its last value.
            var kv = pair.Split('=', 2);
            if (kv.Length != 2) continue;
            pairs[kv[0]] = kv[1];
        }

        if (!pairs.TryGetValue("app", out var appText) || !int.TryParse(appText, out var appId))
        {
            return false;
        }

        if (!pairs.TryGetValue("host", out var hostEncoded)) return false;
        // Only the session is checked for emptiness; an empty host or pk decodes to empty data and
        // is still accepted.
        if (!pairs.TryGetValue("s", out var session) || session.Length == 0) return false;
        if (!pairs.TryGetValue("pk", out var pkEncoded)) return false;

        try
        {
            var host = Encoding.UTF8.GetString(SyncCryptography.FromBase64Url(hostEncoded));
            var pk = SyncCryptography.FromBase64Url(pkEncoded);

            payload = new SyncPairingPayload(appId, host, session, pk);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

/// <summary>
/// In-memory representation of a successfully decoded pairing URI.
/// </summary>
public sealed record SyncPairingPayload(int AppId, string BaseUrl, string SessionToken, byte[] InitiatorPublicKeySpki);
