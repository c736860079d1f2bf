// Stand-in for the backend server: see StandInServer.
// Scores (best per score key and player id) and their ranking; player names claimed by a player id,
// tied to an e-mail address once a mailed code confirms it, and deleted with all their scores.
using System.Security.Cryptography;

namespace AppControlCenter.StandIn;

public sealed class LeaderboardPart(Outbox outbox)
{
    private const string ClaimPurpose = "player-name";
    private const string DeletePurpose = "player-name-delete";

    private sealed record Score(long Value, string DisplayName, long Order);
    private sealed record Name(string DisplayName, string PlayerId, string? Email);
    private sealed record Pending(string DisplayName, string Email);

    private readonly object _lock = new();
    private readonly Dictionary<(string Key, string PlayerId), Score> _scores = new();
    private readonly Dictionary<string, Name> _names = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Pending> _pending = new();
    private long _submissions;

    public void Map(RouteGroupBuilder api)
    {
        api.MapPost("/scores/submit", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            string? key = body.Str("scoreKey"), playerId = body.Str("playerId"), displayName = body.Str("displayName");
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(playerId) || string.IsNullOrWhiteSpace(displayName)
                || body.Long("score") is not { } score)
                return Json.Error(400, "invalid_request");
            lock (_lock)
            {
                // The best score stays; a lower one only refreshes the name shown.
                var best = _scores.GetValueOrDefault((key, playerId));
                _scores[(key, playerId)] = best is not null && best.Value >= score
                    ? best with { DisplayName = displayName }
                    : new Score(score, displayName, ++_submissions);
            }
            return Results.Json(new { success = true });
        });

        api.MapGet("/scores/leaderboard", (string? score_key, int? limit, string? player_id) =>
        {
            if (string.IsNullOrWhiteSpace(score_key))
                return Json.Error(400, "invalid_request");
            lock (_lock)
            {
                var ranking = _scores.Where(s => s.Key.Key == score_key)
                    .OrderByDescending(s => s.Value.Value).ThenBy(s => s.Value.Order)
                    .Select((s, i) => (s.Key.PlayerId, Entry: new { position = i + 1, display_name = s.Value.DisplayName, score = s.Value.Value }))
                    .ToList();
                return Results.Json(new
                {
                    leaderboard = ranking.Take(Math.Clamp(limit ?? 50, 1, 250)).Select(r => r.Entry),
                    player_entry = ranking.FirstOrDefault(r => player_id is not null && r.PlayerId == player_id).Entry,
                });
            }
        });

        api.MapPost("/scores/player-name", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            string? playerId = body.Str("playerId"), name = body.Str("displayName")?.Trim();
            string email = body.Str("email")?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(playerId) || string.IsNullOrEmpty(name))
                return Json.Error(400, "invalid_request");
            lock (_lock)
            {
                var holder = _names.GetValueOrDefault(name);
                if (email != "" && _names.Values.Any(n => SameEmail(n.Email, email) && n.PlayerId != playerId && n != holder))
                    return Results.Json(new { available = false, display_name = name, error = "email_taken" }, statusCode: 409);
                if (holder is not null && holder.PlayerId != playerId)
                {
                    // The name's verified address may take it over on this player id; anyone else gets a suggestion.
                    if (!SameEmail(holder.Email, email))
                        return Results.Json(new { available = false, display_name = name, suggested_name = Suggest(name) }, statusCode: 409);
                    return AskCode(playerId, holder.DisplayName, holder.Email!);
                }
                if (email != "" && !SameEmail(holder?.Email, email))
                    return AskCode(playerId, name, email);
                Assign(playerId, name, holder?.Email);
                return Results.Json(new { available = true, display_name = name });
            }
        });

        api.MapPost("/scores/player-name/verify-email", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            string playerId = body.Str("playerId") ?? "", name = body.Str("displayName")?.Trim() ?? "";
            lock (_lock)
            {
                if (!_pending.TryGetValue(playerId, out var pending) || !string.Equals(pending.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                    return Results.Json(new { available = false, display_name = name, error = "no_pending_claim" }, statusCode: 410);
                if (!outbox.Take(pending.Email, ClaimPurpose, body.Str("code")))
                    return Results.Json(new { available = false, display_name = name, error = "invalid_code" }, statusCode: 401);
                _pending.Remove(playerId);
                Assign(playerId, pending.DisplayName, pending.Email);
                return Results.Json(new { available = true, display_name = pending.DisplayName });
            }
        });

        api.MapPost("/scores/player-name/request-delete", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            lock (_lock)
            {
                if (Registered(body.Str("playerId"), body.Str("displayName")) is not { } name)
                    return Json.Error(404, "not_registered");
                if (name.Email is null)
                    return Json.Error(409, "verified_email_required");
                outbox.Send(name.Email, DeletePurpose);
                return Results.Json(new { verification_required = true, display_name = name.DisplayName });
            }
        });

        api.MapPost("/scores/player-name/verify-delete", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            lock (_lock)
            {
                if (Registered(body.Str("playerId"), body.Str("displayName")) is not { } name)
                    return Json.Error(404, "not_registered");
                if (name.Email is null)
                    return Json.Error(409, "verified_email_required");
                if (!outbox.Take(name.Email, DeletePurpose, body.Str("code")))
                    return Results.Json(new { success = false, error = "invalid_code" }, statusCode: 401);
                _names.Remove(name.DisplayName);
                _pending.Remove(name.PlayerId);
                foreach (var key in _scores.Keys.Where(k => k.PlayerId == name.PlayerId).ToList())
                    _scores.Remove(key);
                return Results.Json(new { success = true });
            }
        });
    }

    private static bool SameEmail(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private Name? Registered(string? playerId, string? displayName) =>
        displayName is not null && _names.TryGetValue(displayName.Trim(), out var name) && name.PlayerId == playerId ? name : null;

    private IResult AskCode(string playerId, string name, string email)
    {
        _pending[playerId] = new Pending(name, email);
        outbox.Send(email, ClaimPurpose);
        return Results.Json(new { available = false, display_name = name, verification_required = true });
    }

    /// <summary>A player id holds one name: claiming another releases the old one.</summary>
    private void Assign(string playerId, string name, string? email)
    {
        foreach (var old in _names.Values.Where(n => n.PlayerId == playerId).ToList())
            _names.Remove(old.DisplayName);
        _names[name] = new Name(name, playerId, email);
    }

    private string Suggest(string name)
    {
        string suggestion;
        do suggestion = name + RandomNumberGenerator.GetInt32(10, 1000);
        while (_names.ContainsKey(suggestion));
        return suggestion;
    }
}
