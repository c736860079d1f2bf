/*
 * Drives the settings page and the Settings helpers. It checks which changes are written to the
 * app data store at once and which only when the page is left, how the global leaderboard locks
 * the hints and the player name, and how names and e-mail addresses are cleaned and checked. Tests
 * that open the page start from Identity.Reset, then leave the page and reset again in finally,
 * because the page and the stored settings are shared with other tests.
 */
using drarenix.jalreLia;

namespace jalreLia.Tests;

public class SettingsTests : GameTest
{
    [Fact]
    public async Task Settings_page_stores_theme_name_e_mail_retro_look_and_hints_and_its_back_button_returns_to_the_main_page()
    {
        Identity.Reset();
        var page = await Identity.OpenSettingsAsync();
        try
        {
            // Theme and hint changes are stored and applied immediately, without leaving the page.
            page.FindByName<Picker>("themeCombo").SelectedItem = AppThemes.Light;
            Assert.Equal("Light", AppDataStore.GetString("GenRequestedTheme", ""));
            Assert.Equal(AppTheme.Light, Application.Current!.UserAppTheme);

            page.FindByName<Switch>("hintSwitch").IsToggled = true;
            Assert.True(AppDataStore.GetBoolean("EnableHints", false));

            // The name entry drops the space and the mark as soon as the text is set, and the
            // e-mail is trimmed into the current settings.
            var name = page.FindByName<Entry>("playerNameEntry");
            name.Text = "Jo Ann!";
            Assert.Equal("JoAnn", name.Text);
            page.FindByName<Entry>("playerEmailEntry").Text = "  jo@example.com ";
            Assert.Equal("jo@example.com", Settings.CurrentSettings.PlayerEmail);
            page.FindByName<Switch>("retroLookSwitch").IsToggled = true;
            // Changing another switch does not write the name: its stored value stays empty until
            // the page is left.
            Assert.Equal("", AppDataStore.GetString("PlayerName", "?"));

            // Leaving the page as the system back button does stores everything.
            await Game.Shell.GoToAsync("..");
            Assert.Equal("JoAnn", AppDataStore.GetString("PlayerName", ""));
            Assert.Equal("jo@example.com", AppDataStore.GetString("PlayerEmail", ""));
            Assert.True(AppDataStore.GetBoolean("UseRetroLook", false));

            page = await Identity.OpenSettingsAsync();
            Assert.Equal("JoAnn", page.FindByName<Entry>("playerNameEntry").Text);
            Assert.True(page.FindByName<Switch>("hintSwitch").IsToggled);
            Player.Click(page, "backToMainButton");
            await Player.Until(() => Game.Shell.CurrentPage is MainPage);
        }
        finally
        {
            // Restores the Dark theme and turns the retro look off for later tests.
            Settings.CurrentSettings.GenRequestedTheme = AppThemes.Dark;
            Settings.CurrentSettings.UseRetroLook = false;
            Identity.Reset();
        }
    }

    [Fact]
    public async Task Hints_are_off_and_locked_while_the_global_leaderboard_is_on()
    {
        Identity.Reset();
        try
        {
            Settings.CurrentSettings.EnableHighscoreRoaming = true;
            Settings.CurrentSettings.EnableHints = true;
            // StoreSettings writes hints as off while roaming is on, even though the setting was
            // just set to true.
            Settings.CurrentSettings.StoreSettings();
            Assert.False(AppDataStore.GetBoolean("EnableHints", true));

            // A store that holds both (written by an older version) loads with hints off.
            AppDataStore.Set("EnableHints", true);
            // LoadSetting applies the same rule when both are stored as on.
            Settings.LoadSetting();
            Assert.False(Settings.CurrentSettings.EnableHints);

            var page = await Identity.OpenSettingsAsync();
            var hints = page.FindByName<Switch>("hintSwitch");
            Assert.False(hints.IsToggled);
            Assert.False(hints.IsEnabled);
            Assert.True(page.FindByName<Entry>("playerNameEntry").IsReadOnly);
            Assert.True(page.FindByName<Button>("deleteLeaderboardUserButton").IsVisible);
            // The disabled switch refuses the change and snaps back, so the setting stays off.
            hints.IsToggled = true;
            Assert.False(hints.IsToggled);
            Assert.False(Settings.CurrentSettings.EnableHints);

            // Switching the global leaderboard off (no dialog on that way) unlocks the hints.
            page.FindByName<Switch>("roamingSwitch").IsToggled = false;
            Assert.False(AppDataStore.GetBoolean("EnableHighscoreRoaming", true));
            Assert.True(hints.IsEnabled);
            Assert.False(page.FindByName<Button>("deleteLeaderboardUserButton").IsVisible);
            hints.IsToggled = true;
            Assert.True(AppDataStore.GetBoolean("EnableHints", false));
            await Game.Shell.GoToAsync("..");
        }
        finally
        {
            Identity.Reset();
        }
    }

    [Fact]
    public async Task Player_names_keep_only_letters_and_digits_and_e_mails_must_be_bare_addresses()
    {
        // Sanitizing keeps letters and digits, including non-ASCII letters, and drops spaces,
        // punctuation and dashes. Null becomes an empty string.
        Assert.Equal("", Settings.SanitizePlayerName(null));
        Assert.Equal("JoAnn7", Settings.SanitizePlayerName("  Jo Ann-7! "));
        Assert.Equal("Zoë", Settings.SanitizePlayerName("Zoë"));
        Assert.True(Settings.IsValidPlayerName("Zoë7"));
        Assert.False(Settings.IsValidPlayerName("Jo Ann"));
        Assert.False(Settings.IsValidPlayerName(" "));

        // After trimming, an address is valid only in bare local@domain form. A display name or a
        // missing @ fails.
        Assert.True(Settings.IsValidEmail(" jo@example.com "));
        Assert.False(Settings.IsValidEmail("Jo <jo@example.com>"));
        Assert.False(Settings.IsValidEmail("jo.example.com"));
        Assert.False(Settings.IsValidEmail(""));

        // A name of punctuation only leaves the entry empty; a bad address never reaches the
        // stand-in and the global leaderboard stays off.
        Identity.Reset();
        var page = await Identity.OpenSettingsAsync();
        try
        {
            var name = page.FindByName<Entry>("playerNameEntry");
            name.Text = "!?";
            Assert.Equal("", name.Text);
            name.Text = "Bad Mail";
            page.FindByName<Entry>("playerEmailEntry").Text = "bad.example.com";
            page.FindByName<Switch>("roamingSwitch").IsToggled = true;
            // The pause gives any asynchronous request started by the switch time to run before
            // the outbox and the settings are checked.
            await Task.Delay(300);
            Assert.Null(Game.Server.Outbox.LastCode("bad.example.com"));
            Assert.False(Settings.CurrentSettings.EnableHighscoreRoaming);
            // The name is still kept in its cleaned form, even though roaming was refused.
            Assert.Equal("BadMail", Settings.CurrentSettings.PlayerName);
        }
        finally
        {
            await Game.Shell.GoToAsync("..");
            Identity.Reset();
        }
    }
}
