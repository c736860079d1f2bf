// Stand-in for the backend server: see StandInServer.
// Device sync: groups, devices with tokens, pairing sessions and a per-group message log. It relays
// ciphertext and wrapped keys only; group keys never reach it.
namespace AppControlCenter.StandIn;

public sealed class SyncPart(Outbox outbox)
{
    private const string EmailPurpose = "sync-group-email";

    private sealed class Group
    {
        public string? Email { get; set; }
        public bool EmailVerified { get; set; }
        public List<Message> Messages { get; } = new();
        public long LatestSeq { get; set; }
        public long PrunedThrough { get; set; }
    }

    private sealed record Message(long Seq, string Ciphertext, string ContentType, DateTime CreatedUtc);

    private sealed class Device(string token, string id, string label, Group group)
    {
        public string Token { get; } = token;
        public string Id { get; } = id;
        public string Label { get; } = label;
        public Group Group { get; } = group;
        public long AckedSeq { get; set; }
    }

    private sealed class Session(Group group, string initiatorPubKey, DateTime expiresUtc)
    {
        public Group Group { get; } = group;
        public string InitiatorPubKey { get; } = initiatorPubKey;
        public DateTime ExpiresUtc { get; } = expiresUtc;
        public string Status { get; set; } = "pending";
        public string? JoinerPubKey { get; set; }
        public string? WrappedGroupKey { get; set; }
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, Device> _devices = new();
    private readonly Dictionary<string, Session> _sessions = new();

    public static TimeSpan PairingLifetime { get; set; } = TimeSpan.FromMinutes(10);
    /// <summary>How many messages a group keeps; older ones are pruned even when not yet acknowledged.</summary>
    public int RetainedMessages { get; set; } = 1000;

    private DateTime Now => outbox.Clock.GetUtcNow().UtcDateTime;

    public void Map(RouteGroupBuilder api)
    {
        api.MapPost("/sync/create-group", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            lock (_lock)
            {
                if (string.IsNullOrEmpty(body.Str("device_id"))) return Json.Error(400, "missing_device_id");
                var device = NewDevice(body.Str("device_id")!, body.Str("device_label"), new Group());
                return Registered(device, SetEmail(device.Group, body.Str("email")));
            }
        });

        api.MapPost("/sync/verify-email", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            lock (_lock)
            {
                if (Authenticate(request) is not { } device) return InvalidToken();
                var group = device.Group;
                if (group.Email is null) return Json.Error(400, "no_email");
                if (!outbox.Take(group.Email, EmailPurpose, body.Str("code"))) return Json.Error(400, "invalid_code");
                group.EmailVerified = true;
                return Results.Json(new { success = true });
            }
        });

        api.MapPost("/sync/resend-email", (HttpRequest request) =>
        {
            lock (_lock)
            {
                if (Authenticate(request) is not { } device) return InvalidToken();
                if (device.Group.Email is null) return Json.Error(400, "no_email");
                if (device.Group.EmailVerified) return Json.Error(409, "already_verified");
                outbox.Send(device.Group.Email, EmailPurpose);
                return Results.Json(new { success = true });
            }
        });

        api.MapPost("/sync/pairing/start", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            lock (_lock)
            {
                var pubKey = body.Str("ephemeral_public_key");
                if (string.IsNullOrEmpty(pubKey)) return Json.Error(400, "missing_public_key");
                // A new group registers this device with it; otherwise the device token names the group.
                Device? created = null;
                if (body.Bool("create_new_group"))
                {
                    if (string.IsNullOrEmpty(body.Str("device_id"))) return Json.Error(400, "missing_device_id");
                    created = NewDevice(body.Str("device_id")!, body.Str("device_label"), new Group());
                }
                if ((created ?? Authenticate(request)) is not { } device) return InvalidToken();
                bool verificationRequired = SetEmail(device.Group, body.Str("owner_email"));
                var token = Json.NewToken(24);
                var session = new Session(device.Group, pubKey, Now + PairingLifetime);
                _sessions[token] = session;
                return Results.Json(new
                {
                    session_token = token,
                    expires_at = Json.Iso(session.ExpiresUtc),
                    device_token = created?.Token,
                    device_id = created?.Id,
                    email_verification_required = verificationRequired,
                });
            }
        });

        api.MapPost("/sync/pairing/join", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            lock (_lock)
            {
                if (FindSession(body.Str("session_token"), out var session) is { } error) return error;
                if (session.Status != "pending") return Json.Error(409, "session_already_joined");
                var pubKey = body.Str("ephemeral_public_key");
                if (string.IsNullOrEmpty(pubKey)) return Json.Error(400, "missing_public_key");
                session.JoinerPubKey = pubKey;
                session.Status = "joined";
                return Results.Json(new { status = session.Status, initiator_pubkey = session.InitiatorPubKey });
            }
        });

        api.MapGet("/sync/pairing/status", (HttpRequest request) =>
        {
            lock (_lock)
            {
                if (Authenticate(request) is not { } device) return InvalidToken();
                if (FindSession(request.Query["session_token"], out var session, device.Group) is { } error) return error;
                return Results.Json(new { status = session.Status, joiner_pubkey = session.JoinerPubKey });
            }
        });

        api.MapPost("/sync/pairing/deliver-key", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            lock (_lock)
            {
                if (Authenticate(request) is not { } device) return InvalidToken();
                if (FindSession(body.Str("session_token"), out var session, device.Group) is { } error) return error;
                if (session.Status != "joined") return Json.Error(409, "session_not_joined");
                var wrapped = body.Str("wrapped_group_key");
                if (string.IsNullOrEmpty(wrapped)) return Json.Error(400, "missing_wrapped_group_key");
                session.WrappedGroupKey = wrapped;
                session.Status = "completed";
                return Results.Json(new { success = true });
            }
        });

        api.MapGet("/sync/pairing/collect", (HttpRequest request) =>
        {
            lock (_lock)
            {
                if (FindSession(request.Query["session_token"], out var session) is { } error) return error;
                return Results.Json(new { status = session.Status, wrapped_group_key = session.WrappedGroupKey });
            }
        });

        api.MapPost("/sync/pairing/finalize", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            lock (_lock)
            {
                var token = body.Str("session_token");
                if (FindSession(token, out var session) is { } error) return error;
                if (session.Status != "completed") return Json.Error(409, "key_not_delivered");
                if (string.IsNullOrEmpty(body.Str("device_id"))) return Json.Error(400, "missing_device_id");
                // The session ends here: the wrapped key is relayed once and not kept.
                _sessions.Remove(token!);
                return Registered(NewDevice(body.Str("device_id")!, body.Str("device_label"), session.Group), false);
            }
        });

        api.MapPost("/sync/messages", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            lock (_lock)
            {
                if (Authenticate(request) is not { } device) return InvalidToken();
                var ciphertext = body.Str("ciphertext");
                if (string.IsNullOrEmpty(ciphertext) || !Convert.TryFromBase64String(ciphertext, new byte[ciphertext.Length], out _))
                    return Json.Error(400, "invalid_ciphertext");
                var group = device.Group;
                var seq = ++group.LatestSeq;
                group.Messages.Add(new Message(seq, ciphertext, body.Str("content_type") ?? "app-data", Now));
                Prune(group);
                return Results.Json(new { seq });
            }
        });

        api.MapGet("/sync/messages", (HttpRequest request) =>
        {
            lock (_lock)
            {
                if (Authenticate(request) is not { } device) return InvalidToken();
                var group = device.Group;
                long afterSeq = long.TryParse(request.Query["after_seq"], out var a) ? a : 0;
                int limit = int.TryParse(request.Query["limit"], out var l) ? Math.Clamp(l, 1, 1000) : 200;
                // after_seq 0 asks for everything still kept; a later position whose successors were
                // pruned can't be continued and must resync.
                if (afterSeq > 0 && afterSeq < group.PrunedThrough) return Json.Error(410, "resync_required");
                var messages = group.Messages.Where(m => m.Seq > afterSeq).Take(limit).Select(m => new
                {
                    seq = m.Seq,
                    ciphertext = m.Ciphertext,
                    content_type = m.ContentType,
                    created_at = Json.Iso(m.CreatedUtc),
                }).ToList();
                return Results.Json(new { latest_seq = messages.Count > 0 ? messages[^1].seq : Math.Max(afterSeq, 0), messages });
            }
        });

        api.MapPost("/sync/ack", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            lock (_lock)
            {
                if (Authenticate(request) is not { } device) return InvalidToken();
                if (body.Long("seq") is not { } seq || seq < 0 || seq > device.Group.LatestSeq) return Json.Error(400, "invalid_seq");
                device.AckedSeq = Math.Max(device.AckedSeq, seq);
                Prune(device.Group);
                return Results.Json(new { success = true });
            }
        });

        api.MapPost("/sync/devices/revoke", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            lock (_lock)
            {
                if (Authenticate(request) is not { } device) return InvalidToken();
                var target = _devices.FirstOrDefault(d => d.Value.Group == device.Group && d.Value.Id == body.Str("device_id"));
                if (target.Value is null) return Json.Error(404, "device_not_found");
                _devices.Remove(target.Key);
                Prune(device.Group);
                return Results.Json(new { success = true });
            }
        });

        api.MapPost("/sync/devices/leave", (HttpRequest request) =>
        {
            lock (_lock)
            {
                if (Authenticate(request) is not { } device) return InvalidToken();
                _devices.Remove(device.Token);
                Prune(device.Group);
                return Results.Json(new { success = true });
            }
        });
    }

    private Device NewDevice(string id, string? label, Group group)
    {
        var device = new Device(Json.NewToken(24), id, label ?? "", group);
        _devices[device.Token] = device;
        return device;
    }

    /// <summary>Sets an owner e-mail that is not already the group's verified one and mails it a code.</summary>
    private bool SetEmail(Group group, string? email)
    {
        email = email?.Trim();
        if (string.IsNullOrEmpty(email) || (group.EmailVerified && string.Equals(group.Email, email, StringComparison.OrdinalIgnoreCase)))
            return false;
        group.Email = email;
        group.EmailVerified = false;
        outbox.Send(email, EmailPurpose);
        return true;
    }

    private static IResult Registered(Device device, bool emailVerificationRequired) => Results.Json(new
    {
        device_token = device.Token,
        device_id = device.Id,
        email_verification_required = emailVerificationRequired,
    });

    private Device? Authenticate(HttpRequest request)
    {
        string? token = request.Headers["X-ACC-Device-Token"];
        return token is not null && _devices.TryGetValue(token, out var device) ? device : null;
    }

    private static IResult InvalidToken() => Json.Error(401, "Invalid device token");

    private IResult? FindSession(string? token, out Session session, Group? ofGroup = null)
    {
        session = null!;
        if (token is null || !_sessions.TryGetValue(token, out var found) || (ofGroup is not null && found.Group != ofGroup))
            return Json.Error(404, "session_not_found");
        if (found.ExpiresUtc < Now)
        {
            _sessions.Remove(token);
            return Json.Error(410, "session_expired");
        }
        session = found;
        return null;
    }

    /// <summary>Drops messages every device of the group has acknowledged, and any beyond the retained count.</summary>
    private void Prune(Group group)
    {
        var members = _devices.Values.Where(d => d.Group == group).ToList();
        long through = members.Count > 0 ? members.Min(d => d.AckedSeq) : group.LatestSeq;
        through = Math.Max(through, group.LatestSeq - RetainedMessages);
        if (through <= group.PrunedThrough) return;
        group.Messages.RemoveAll(m => m.Seq <= through);
        group.PrunedThrough = through;
    }
}
