/*
 * Maps the JSON answers of the leaderboard endpoints onto objects, each attribute binding a
 * snake_case key such as display_name to its property under System.Text.Json. Strings default to
 * empty and the list to an empty one, so absent keys leave no nulls there; only Error,
 * SuggestedName and PlayerEntry stay null when their key is missing.
 */
using System.Text.Json.Serialization;

namespace drarenix.Tools;

public sealed class PlayerNameClaimResult
{
    [JsonPropertyName("available")]
    public bool Available { get; set; }

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("verification_required")]
    public bool VerificationRequired { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("suggested_name")]
    public string? SuggestedName { get; set; }

    [JsonPropertyName("success")]
    public bool Success { get; set; }
}

public sealed class ScoreSubmissionResult
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
}

public sealed class ScoreLeaderboardResponse
{
    [JsonPropertyName("leaderboard")]
    public List<ScoreLeaderboardEntry> Leaderboard { get; set; } = new();

    [JsonPropertyName("player_entry")]
    public ScoreLeaderboardEntry? PlayerEntry { get; set; }
}

public sealed class ScoreLeaderboardEntry
{
    [JsonPropertyName("position")]
    public int Position { get; set; }

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("score")]
    public long Score { get; set; }
}
