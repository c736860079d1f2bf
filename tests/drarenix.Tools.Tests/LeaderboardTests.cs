/*
 * Drives LeaderboardClient against StandIn.Server through score submission and ranking, name
 * claims with and without email verification, name deletion, and failures. The server is shared
 * across tests, so leaderboard keys, player ids and names get random suffixes to keep runs apart.
 * Codes mailed by the server are read back from its outbox, and a code that surely differs tests
 * the wrong-code path. Refused requests and unreachable hosts throw HttpRequestException, with the
 * status and error code in the message.
 */
using System.Net;
using System.Net.Sockets;

namespace drarenix.Tools.Tests;

/// <summary>Scores, ranking and player names through LeaderboardClient.</summary>
public class LeaderboardTests
{
    private static LeaderboardClient Client() => new(StandIn.Server.BaseUrl, StandIn.ApiKey);
    /// <summary>
    /// Eight hex characters of a new Guid make each key or name unique per run.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Returns a six-digit code that is never equal to the given one.
    /// </summary>
    private static string Other(string code) => code == "000000" ? "111111" : "000000";

    [Fact]
    public async Task SubmittedScores_AreRankedWithThePlayersOwnEntry()
    {
        var client = Client();
        string key = Unique("l4_");
        // ana submits twice. With 500, 400, 300 and 100 ranked, ana appears once at position 3, so
        // each player keeps one entry with their higher score, and cid is 4th.
        foreach (var (player, score) in new[] { ("ana", 300L), ("ben", 500L), ("cid", 100L), ("ana", 200L), ("dora", 400L) })
            Assert.True((await client.SubmitScoreAsync(key, player + "-id", player, score)).Success);

        // Asking for the top 2 with cid's id returns cid's own entry as well, even though it lies
        // outside the top 2.
        var board = await client.GetLeaderboardAsync(key, 2, "cid-id");

        Assert.Equal(new[] { (1, "ben", 500L), (2, "dora", 400L) }, board.Leaderboard.Select(e => (e.Position, e.DisplayName, e.Score)));
        Assert.Equal((4, "cid", 100L), (board.PlayerEntry.Position, board.PlayerEntry.DisplayName, board.PlayerEntry.Score));
        Assert.Equal(3, (await client.GetLeaderboardAsync(key, 10)).Leaderboard.Single(e => e.DisplayName == "ana").Position);
        // An id with no score gives a null player entry.
        Assert.Null((await client.GetLeaderboardAsync(key, 10, "nobody")).PlayerEntry);
    }

    [Fact]
    public async Task ClaimName_FreeTakenAndEmailVerified()
    {
        var client = Client();
        string alice = Unique("a-"), bob = Unique("b-"), name = Unique("Alice"), email = name + "@mail.example";

        var free = await client.ClaimPlayerNameAsync(alice, name);
        Assert.Equal((true, name), (free.Available, free.DisplayName));

        // A taken name is refused with a suggestion that starts with the name but differs from it,
        // and the suggestion can be claimed.
        var taken = await client.ClaimPlayerNameAsync(bob, name);
        Assert.False(taken.Available);
        Assert.StartsWith(name, taken.SuggestedName);
        Assert.NotEqual(name, taken.SuggestedName);
        Assert.True((await client.ClaimPlayerNameAsync(bob, taken.SuggestedName)).Available);

        // Claiming with an email is held until the mailed code is verified. A wrong code leaves it
        // unclaimed.
        var pending = await client.ClaimPlayerNameAsync(alice, name, email);
        Assert.Equal((false, true), (pending.Available, pending.VerificationRequired));
        string code = StandIn.Server.Outbox.LastCode(email);
        Assert.False((await client.VerifyPlayerNameEmailAsync(alice, name, Other(code))).Available);
        var verified = await client.VerifyPlayerNameEmailAsync(alice, name, code);
        Assert.Equal((true, name), (verified.Available, verified.DisplayName));

        // An email already verified for one name cannot be used for another.
        var emailTaken = await client.ClaimPlayerNameAsync(bob, taken.SuggestedName, email);
        Assert.Equal((false, "email_taken"), (emailTaken.Available, emailTaken.Error));
    }

    [Fact]
    public async Task DeleteName_NeedsVerifiedEmailAndCode_AndRemovesScores()
    {
        var client = Client();
        string player = Unique("p-"), other = Unique("o-"), name = Unique("Del"), otherName = Unique("Keep"), email = name + "@mail.example";
        string key = Unique("l4_");
        Assert.True((await client.ClaimPlayerNameAsync(other, otherName)).Available);
        // Deletion needs a verified email on the name, and a name nobody registered gives
        // not_registered.
        Assert.Equal("verified_email_required", (await client.RequestDeletePlayerNameAsync(other, otherName)).Error);
        Assert.Equal("not_registered", (await client.RequestDeletePlayerNameAsync(other, name)).Error);

        await client.ClaimPlayerNameAsync(player, name, email);
        Assert.True((await client.VerifyPlayerNameEmailAsync(player, name, StandIn.Server.Outbox.LastCode(email))).Available);
        await client.SubmitScoreAsync(key, player, name, 900);
        await client.SubmitScoreAsync(key, other, otherName, 100);

        // The delete request mails a new code. LastCode returns the latest one, not the earlier
        // verification code.
        Assert.True((await client.RequestDeletePlayerNameAsync(player, name)).VerificationRequired);
        string code = StandIn.Server.Outbox.LastCode(email);
        Assert.False((await client.VerifyDeletePlayerNameAsync(player, name, Other(code))).Success);
        Assert.True((await client.VerifyDeletePlayerNameAsync(player, name, code)).Success);

        // After deletion the player's scores are gone from the board and the name counts as
        // unregistered again.
        var board = await client.GetLeaderboardAsync(key, 10, player);
        Assert.Equal(new[] { otherName }, board.Leaderboard.Select(e => e.DisplayName));
        Assert.Null(board.PlayerEntry);
        Assert.Equal("not_registered", (await client.RequestDeletePlayerNameAsync(player, name)).Error);
    }

    [Fact]
    public async Task ErrorBody_EmptyBody_AndServerDown_Throw()
    {
        var server = StandIn.Server;
        var wrongKey = new LeaderboardClient(server.BaseUrl, "wrong-key");
        // An error body from the server becomes the message "API Error <status>: <error>".
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => wrongKey.GetLeaderboardAsync("l4_any"));
        Assert.Equal("API Error 403: invalid_api_key", error.Message);
        error = await Assert.ThrowsAsync<HttpRequestException>(() => wrongKey.ClaimPlayerNameAsync("p", "Name"));
        Assert.Equal("API Error 403: invalid_api_key", error.Message);

        var noRoute = new LeaderboardClient(server.BaseUrl + "/nothing-here", StandIn.ApiKey);
        error = await Assert.ThrowsAsync<HttpRequestException>(() => noRoute.SubmitScoreAsync("l4_any", "p", "Name", 1));
        // A 404 with no body gives a fixed text in place of the error code.
        Assert.Equal("API Error 404: Empty response from server.", error.Message);

        // Binding to port 0 gets a free port, and stopping the listener right away leaves nothing
        // on it, so the request fails to connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var down = new LeaderboardClient($"http://127.0.0.1:{port}", StandIn.ApiKey);
        await Assert.ThrowsAsync<HttpRequestException>(() => down.GetLeaderboardAsync("l4_any"));
    }
}
