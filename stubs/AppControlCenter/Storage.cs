// Stand-in for the backend server: see StandInServer.
// Encrypted storage: owners with their KDF salt, iterations and auth key; sessions by storage token;
// items kept as the ciphertext the client sent (the server never sees a key or a plaintext).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace AppControlCenter.StandIn;

public sealed class StoragePart(Outbox outbox)
{
    private const string Purpose = "storage-login";
    public const long QuotaBytes = 10 * 1024 * 1024;
    public static TimeSpan TokenLifetime { get; set; } = TimeSpan.FromDays(1);

    private sealed record Owner(string Id, string KdfSalt, int KdfIterations, byte[] AuthKey)
    {
        public Dictionary<string, Item> Items { get; } = new();
    }

    private sealed record Item(byte[] Ciphertext, string ContentType, long Version, DateTime UpdatedUtc);

    private sealed class Session(string ownerId, DateTime expiresUtc)
    {
        public string OwnerId { get; } = ownerId;
        public DateTime ExpiresUtc { get; set; } = expiresUtc;
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, Owner> _owners = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Session> _sessions = new();

    private DateTime Now => outbox.Clock.GetUtcNow().UtcDateTime;

    /// <summary>Ends every session of the owner now, as their expiry would; the server still knows the tokens.</summary>
    public void ExpireSessions(string ownerId)
    {
        lock (_lock)
        {
            foreach (var session in _sessions.Values.Where(s => string.Equals(s.OwnerId, ownerId, StringComparison.OrdinalIgnoreCase)))
                session.ExpiresUtc = Now;
        }
    }

    public void Map(RouteGroupBuilder api)
    {
        api.MapPost("/storage/register", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            string? ownerId = body.Str("owner_id");
            byte[]? salt = FromBase64(body.Str("kdf_salt"));
            byte[]? authKey = FromBase64(body.Str("auth_key"));
            long iterations = body.Long("kdf_iterations") ?? 0;
            if (string.IsNullOrWhiteSpace(ownerId) || salt is not { Length: > 0 } || authKey is not { Length: > 0 }
                || iterations <= 0 || iterations > int.MaxValue)
                return Json.Error(400, "invalid_request");
            lock (_lock)
            {
                if (_owners.ContainsKey(ownerId))
                    return Json.Error(409, "owner_exists");
                _owners[ownerId] = new Owner(ownerId, Convert.ToBase64String(salt), (int)iterations, authKey);
            }
            return Results.Json(new { success = true });
        });

        api.MapGet("/storage/salt", (string? owner_id) =>
        {
            lock (_lock)
            {
                if (owner_id is null || !_owners.TryGetValue(owner_id, out var owner))
                    return Json.Error(404, "owner_not_found");
                return Results.Json(new { kdf_salt = owner.KdfSalt, kdf_iterations = owner.KdfIterations });
            }
        });

        api.MapPost("/storage/login", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            string? token = request.Headers["X-ACC-Storage-Token"];
            lock (_lock)
            {
                if (CheckKey(body) is not { } owner)
                    return Json.Error(401, "invalid_credentials");
                // A client renewing a session it was given (its token sent along, live or expired) gets a new
                // one directly; every other login waits for the code mailed to the owner.
                if (token is not null && _sessions.TryGetValue(token, out var old) && old.OwnerId == owner.Id)
                {
                    _sessions.Remove(token);
                    return NewSession(owner);
                }
                outbox.Send(owner.Id, Purpose);
                return Json.Error(403, "verification_required");
            }
        });

        api.MapPost("/storage/verify-email", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            lock (_lock)
            {
                if (body.Str("owner_id") is not { } ownerId || !_owners.TryGetValue(ownerId, out var owner)
                    || !outbox.Take(owner.Id, Purpose, body.Str("code")))
                    return Json.Error(401, "invalid_code");
                return NewSession(owner);
            }
        });

        api.MapPost("/storage/resend-verification", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            lock (_lock)
            {
                if (CheckKey(body) is not { } owner)
                    return Json.Error(401, "invalid_credentials");
                outbox.Send(owner.Id, Purpose);
                return Results.Json(new { success = true });
            }
        });

        api.MapPost("/storage/put", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            string? dataKey = body.Str("data_key");
            byte[]? ciphertext = FromBase64(body.Str("ciphertext"));
            return WithOwner(request, owner =>
            {
                if (string.IsNullOrEmpty(dataKey) || ciphertext is null)
                    return Json.Error(400, "invalid_request");
                long others = owner.Items.Where(i => i.Key != dataKey).Sum(i => (long)i.Value.Ciphertext.Length);
                if (others + ciphertext.Length > QuotaBytes)
                    return Json.Error(413, "quota_exceeded");
                long version = owner.Items.TryGetValue(dataKey, out var old) ? old.Version + 1 : 1;
                var item = new Item(ciphertext, body.Str("content_type") ?? "app-data", version, Now);
                owner.Items[dataKey] = item;
                return Results.Json(new { version, updated_at = Json.Iso(item.UpdatedUtc) });
            });
        });

        api.MapGet("/storage/get", (HttpRequest request, string? data_key) => WithOwner(request, owner =>
        {
            if (data_key is null || !owner.Items.TryGetValue(data_key, out var item))
                return Json.Error(404, "not_found");
            return Results.Json(new
            {
                ciphertext = Convert.ToBase64String(item.Ciphertext),
                content_type = item.ContentType,
                version = item.Version,
                updated_at = Json.Iso(item.UpdatedUtc),
            });
        }));

        api.MapGet("/storage/list", (HttpRequest request) => WithOwner(request, owner => Results.Json(new
        {
            total_bytes = owner.Items.Values.Sum(i => (long)i.Ciphertext.Length),
            quota_bytes = QuotaBytes,
            items = owner.Items.OrderBy(i => i.Key, StringComparer.Ordinal).Select(i => new
            {
                data_key = i.Key,
                content_type = i.Value.ContentType,
                size_bytes = i.Value.Ciphertext.Length,
                version = i.Value.Version,
                updated_at = Json.Iso(i.Value.UpdatedUtc),
            }),
        })));

        api.MapPost("/storage/delete", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            return WithOwner(request, owner => body.Str("data_key") is { } dataKey && owner.Items.Remove(dataKey)
                ? Results.Json(new { success = true })
                : Json.Error(404, "not_found"));
        });
    }

    /// <summary>The owner named in the body when the auth key sent matches its stored one (call under the lock).</summary>
    private Owner? CheckKey(JsonObject body)
    {
        byte[]? authKey = FromBase64(body.Str("auth_key"));
        return body.Str("owner_id") is { } ownerId && _owners.TryGetValue(ownerId, out var owner)
            && authKey is not null && CryptographicOperations.FixedTimeEquals(authKey, owner.AuthKey) ? owner : null;
    }

    private IResult NewSession(Owner owner)
    {
        string token = Json.NewToken(32);
        var session = new Session(owner.Id, Now + TokenLifetime);
        _sessions[token] = session;
        return Results.Json(new { storage_token = token, expires_at = Json.Iso(session.ExpiresUtc) });
    }

    /// <summary>Runs the action for the owner of a live storage token; a missing, unknown or expired token is 401.</summary>
    private IResult WithOwner(HttpRequest request, Func<Owner, IResult> action)
    {
        string? token = request.Headers["X-ACC-Storage-Token"];
        lock (_lock)
        {
            if (string.IsNullOrEmpty(token))
                return Json.Error(401, "storage_token_required");
            if (!_sessions.TryGetValue(token, out var session) || session.ExpiresUtc <= Now
                || !_owners.TryGetValue(session.OwnerId, out var owner))
                return Json.Error(401, "invalid_storage_token");
            return action(owner);
        }
    }

    private static byte[]? FromBase64(string? text)
    {
        try
        {
            return text is null ? null : Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
