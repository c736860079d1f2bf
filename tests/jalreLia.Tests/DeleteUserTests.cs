/*
 * Walks a claimed leaderboard name through deletion: the player claims the name with an address
 * and submits a global score, and the mailed delete code then removes both the name and its
 * scores. The settings page is handled inside try so that finally always leaves it and resets the
 * identity.
 */
using drarenix.jalreLia;

namespace jalreLia.Tests;

public class DeleteUserTests : GameTest
{
    /// <summary>
    /// Returns the code of the newest outbox mail with purpose player-name-delete sent to the
    /// address, or null when no such mail exists.
    /// </summary>
    static string? DeleteCode(string email) => Game.Server.Outbox.All
        .LastOrDefault(mail => mail.To == email && mail.Purpose == "player-name-delete")?.Code;

    [Fact]
    public async Task Deleting_the_leaderboard_user_with_the_mailed_code_removes_the_global_name_and_its_scores()
    {
        Identity.Reset();
        var page = await Identity.OpenSettingsAsync();
        try
        {
            await Identity.ClaimAsync(page, "Dora", "dora@example.com");
            GameManager.Difficulty = 520;
            GameManager.PlayerScore = 777;
            await GameManager.SubmitGlobalScoreAsync();
            Assert.Equal("Dora", (await LeaderboardService.GetLeaderboardResultAsync(520)).PlayerEntry?.DisplayName);

            // The button asks to confirm (a dialog) before it requests anything.
            var delete = page.FindByName<Button>("deleteLeaderboardUserButton");
            Assert.True(delete.IsVisible && delete.IsEnabled);
            Player.Click(page, "deleteLeaderboardUserButton");
            Assert.Null(DeleteCode("dora@example.com"));

            // Behind the confirmation: the code is requested and mailed, a wrong one is refused,
            // the mailed one deletes.
            Assert.True((await LeaderboardService.RequestDeletePlayerNameAsync("Dora")).VerificationRequired);
            var code = DeleteCode("dora@example.com")!;
            // The wrong code is chosen to differ from the mailed one, so the refusal never depends
            // on which six digits were sent.
            Assert.False((await LeaderboardService.VerifyDeletePlayerNameAsync("Dora", code == "000000" ? "111111" : "000000")).Success);
            Assert.True((await LeaderboardService.VerifyDeletePlayerNameAsync("Dora", code)).Success);

            var board = await LeaderboardService.GetLeaderboardResultAsync(520);
            Assert.Null(board.PlayerEntry);
            Assert.DoesNotContain(board.Entries, entry => entry.DisplayName == "Dora");
            // Once the name is deleted, a further delete request reports it as unregistered.
            Assert.Equal("not_registered", (await LeaderboardService.RequestDeletePlayerNameAsync("Dora")).Error);
        }
        finally
        {
            // Marks the global-score refresh started by the submission as done before leaving the
            // page and resetting the identity.
            GameManager.MarkGlobalScoreRefreshCompleted();
            await Game.Shell.GoToAsync("..");
            Identity.Reset();
        }
    }
}
