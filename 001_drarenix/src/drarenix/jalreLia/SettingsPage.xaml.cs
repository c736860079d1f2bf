/*
 * Settings screen that binds to the shared Settings.CurrentSettings, persists edits through
 * StoreSettings, and runs the global leaderboard flows. Turning the roaming switch on collects a
 * sanitized player name and an email, then claims the name through LeaderboardService, with
 * optional email-code verification or an accepted suggested name. Deleting the leaderboard user
 * requests a code and checks it over up to three tries. UpdateRoamingControls pulls switch and
 * entry state from the settings after each change. Two guard flags stop its own programmatic
 * toggles from re-entering the Toggled handlers. Roaming and hints are kept mutually exclusive.
 */
using Microsoft.Maui.Controls;
using drarenix.Tools;
using System.Collections.Generic;
namespace drarenix.jalreLia;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SettingsPage : ContentPage
{
	/// <summary>
	/// Set while UpdateRoamingControls assigns roamingSwitch.IsToggled, because that assignment
	/// raises Toggled and would otherwise rerun the whole enable/disable flow.
	/// </summary>
	bool _updatingRoamingSwitch;
	/// <summary>
	/// Same guard for hintSwitch, so a programmatic reset is not treated as a user choice.
	/// </summary>
	bool _updatingHintSwitch;

	public Settings ViewModel { get; set; }

	public SettingsPage()
	{
		InitializeComponent();

		// Fills the theme picker with every AppThemes value in declaration order.
		themeCombo.ItemsSource = new List<AppThemes>(Enum.GetValues(typeof(AppThemes)).Cast<AppThemes>());
		ViewModel = Settings.CurrentSettings;
		BindingContext = ViewModel;
        backToMainButton.IsVisible = true;
        UpdateRoamingControls();
	}

	protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
	{
		// Persists whatever the page changed when navigating away, including field edits that were
		// never stored explicitly.
		Settings.CurrentSettings.StoreSettings();
		base.OnNavigatedFrom(args);
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		// Reloads the entries from the settings each time the page shows, since the delete flow or
		// another page may have changed name or email.
		playerNameEntry.Text = Settings.CurrentSettings.PlayerName;
		playerEmailEntry.Text = Settings.CurrentSettings.PlayerEmail;
		UpdateRoamingControls();
	}

	void PlayerNameEntry_TextChanged(object sender, TextChangedEventArgs e)
	{
		var sanitized = Settings.SanitizePlayerName(e.NewTextValue);
		// Only writes back when sanitizing changed the text. Setting Text raises this handler
		// again, this time with the already sanitized value.
		if (sanitized != e.NewTextValue)
		{
			playerNameEntry.Text = sanitized;
			// Moves the caret to the end, since replacing Text would otherwise leave it at an
			// arbitrary position.
			playerNameEntry.CursorPosition = sanitized.Length;
		}

		Settings.CurrentSettings.PlayerName = sanitized;
	}

	void PlayerEmailEntry_TextChanged(object sender, TextChangedEventArgs e)
	{
		// Null text becomes empty, and surrounding whitespace is dropped before the email is
		// stored.
		Settings.CurrentSettings.PlayerEmail = (e.NewTextValue ?? string.Empty).Trim();
	}

	protected override bool OnBackButtonPressed()
	{
		return base.OnBackButtonPressed();
	}

	async void Button_Clicked(System.Object sender, System.EventArgs e)
	{
		await Launcher.Default.OpenAsync(new Uri("https://www.bubblegames.example/apps-software/bada/jalrelia/"));
	}

	void ThemeCombo_SelectedIndexChanged(System.Object sender, System.EventArgs e)
	{
		if (themeCombo.SelectedItem is not AppThemes requestedTheme)
			return;
		// Stored immediately rather than waiting for OnNavigatedFrom.
		Settings.CurrentSettings.GenRequestedTheme = requestedTheme;
        Settings.CurrentSettings.StoreSettings();
    }

	async void StartButton_Clicked(System.Object sender, System.EventArgs e)
	{
        await NavigateBackToMainPageAsync();
	}

	async void DeleteLeaderboardUserButton_Clicked(System.Object sender, System.EventArgs e)
	{
		var playerName = Settings.CurrentSettings.PlayerName;
		// Deletion needs both active roaming and a non-blank name. Otherwise it only explains that
		// there is nothing to delete.
		if (!Settings.CurrentSettings.EnableHighscoreRoaming || string.IsNullOrWhiteSpace(playerName))
		{
			await DisplayAlert("Global Leaderboard", "Es ist kein globaler Leaderboard-Benutzer aktiv.", "OK");
			return;
		}

		var confirmed = await DisplayAlert(
			"Leaderboard-Benutzer löschen",
			"Dadurch werden dein globaler Leaderboard-Benutzer und alle damit verbundenen globalen Highscores dauerhaft gelöscht. Diese Aktion kann nicht rückgängig gemacht werden.",
			"Löschcode per E-Mail senden",
			"Abbrechen");
		if (!confirmed)
			return;

		try
		{
			var request = await LeaderboardService.RequestDeletePlayerNameAsync(playerName);
			// A null response or any VerificationRequired other than true counts as failure. The
			// Error code selects the message, and unknown codes get the generic text.
			if (request?.VerificationRequired != true)
			{
				var message = request?.Error switch
				{
					"verified_email_required" => "Zum Löschen ist eine bestätigte E-Mail-Adresse erforderlich.",
					"not_registered" => "Dieser Benutzer ist auf diesem Gerät nicht für das globale Leaderboard registriert.",
					_ => "Der Löschcode konnte nicht angefordert werden."
				};
				await DisplayAlert("Leaderboard-Benutzer löschen", message, "OK");
				return;
			}

			await DisplayAlert("Löschcode gesendet", "Wir haben einen Löschcode an die hinterlegte E-Mail-Adresse gesendet.", "OK");

			// Gives the user three code entries. Cancelling or entering a blank code ends the flow
			// without deleting.
			for (int attempt = 0; attempt < 3; attempt++)
			{
				var code = await DisplayPromptAsync("Leaderboard-Benutzer löschen", "Löschcode:", "OK", "Cancel", maxLength: 6, keyboard: Keyboard.Numeric);
				if (string.IsNullOrWhiteSpace(code))
					return;

				var delete = await LeaderboardService.VerifyDeletePlayerNameAsync(playerName, code.Trim());
				if (delete?.Success == true)
				{
					// On success the local identity is cleared too: roaming off, name and email
					// emptied, and the stored DeviceId entry removed.
					Settings.CurrentSettings.EnableHighscoreRoaming = false;
					Settings.CurrentSettings.PlayerName = string.Empty;
					Settings.CurrentSettings.PlayerEmail = string.Empty;
					AppDataStore.Remove("DeviceId");
					playerNameEntry.Text = string.Empty;
					playerEmailEntry.Text = string.Empty;
					// Refreshes the switches and hides the delete button before persisting.
					UpdateRoamingControls();
					Settings.CurrentSettings.StoreSettings();
					await DisplayAlert("Leaderboard-Benutzer gelöscht", "Dein globaler Leaderboard-Benutzer und alle verbundenen globalen Highscores wurden gelöscht.", "OK");
					return;
				}

				await DisplayAlert("Leaderboard-Benutzer löschen", "Der Löschcode ist ungültig oder abgelaufen.", "OK");
			}
		}
		catch (Exception ex)
		{
			await DisplayAlert("Leaderboard-Benutzer löschen", "Der Benutzer konnte nicht gelöscht werden: " + ex.Message, "OK");
		}
	}

	async Task NavigateBackToMainPageAsync()
	{
		Settings.CurrentSettings.StoreSettings();

		// A stack deeper than one means this page was pushed, so it pops back. Otherwise it jumps
		// to the absolute MainPage route.
		if (Shell.Current.Navigation.NavigationStack.Count > 1)
		{
			await Shell.Current.GoToAsync("..");
		}
		else
		{
			await Shell.Current.GoToAsync("//MainPage");
		}
	}

	async void RoamingSwitch_Toggled(System.Object sender, ToggledEventArgs e)
	{
		if (_updatingRoamingSwitch)
			return;

		// Switching off needs no server call and is persisted right away.
		if (!e.Value)
		{
			Settings.CurrentSettings.EnableHighscoreRoaming = false;
			UpdateRoamingControls();
			Settings.CurrentSettings.StoreSettings();
			return;
		}

		if (!LeaderboardService.IsConfigured())
		{
			await DisplayAlert("Global Leaderboard", "Das globale Leaderboard ist noch nicht konfiguriert.", "OK");
			Settings.CurrentSettings.EnableHighscoreRoaming = false;
			UpdateRoamingControls();
			return;
		}

		// Unfocusing ends editing on the name entry before its text is read.
		playerNameEntry.Unfocus();

		// Entry text wins over the stored name. For example, an entry holding only spaces falls
		// back to Settings.CurrentSettings.PlayerName.
		var playerName = string.IsNullOrWhiteSpace(playerNameEntry.Text)
			? Settings.CurrentSettings.PlayerName
			: playerNameEntry.Text;

		if (string.IsNullOrWhiteSpace(playerName))
		{
			// Prompts only when neither source has a name. A cancelled prompt yields null, which
			// the next check turns into a disabled switch.
			playerName = await DisplayPromptAsync("Global Leaderboard", "Wähle deinen Spielernamen:", "OK", "Cancel", placeholder: "Niemand");
		}
		else
		{
			playerName = Settings.SanitizePlayerName(playerName);
		}

		if (string.IsNullOrWhiteSpace(playerName))
		{
			Settings.CurrentSettings.EnableHighscoreRoaming = false;
			UpdateRoamingControls();
			return;
		}

		// Sanitized again because the prompt result above has not passed through
		// SanitizePlayerName yet.
		playerName = Settings.SanitizePlayerName(playerName);
		// Any rejection here resets the roaming state so the switch snaps back off through
		// UpdateRoamingControls.
		if (!Settings.IsValidPlayerName(playerName))
		{
			await DisplayAlert("Ungültiger Name", "Der Spielername darf nur Buchstaben und Zahlen enthalten.", "OK");
			Settings.CurrentSettings.EnableHighscoreRoaming = false;
			UpdateRoamingControls();
			return;
		}

		// Same precedence as the name: trimmed entry text first, then the stored email, then a
		// prompt.
		var email = string.IsNullOrWhiteSpace(playerEmailEntry.Text)
			? Settings.CurrentSettings.PlayerEmail
			: playerEmailEntry.Text.Trim();
		if (string.IsNullOrWhiteSpace(email))
		{
			email = await DisplayPromptAsync("Global Leaderboard", "Gib deine E-Mail-Adresse ein, damit du deinen Spielernamen später wiederherstellen kannst:", "OK", "Cancel");
		}

		if (!Settings.IsValidEmail(email))
		{
			await DisplayAlert("Ungültige E-Mail", "Bitte gib eine gültige E-Mail-Adresse ein.", "OK");
			Settings.CurrentSettings.EnableHighscoreRoaming = false;
			UpdateRoamingControls();
			return;
		}

		// The claimed name can differ from the requested one, as a server DisplayName or an
		// accepted suggestion. So the result, not playerName, is stored below.
		var claimedName = await ClaimPlayerNameAsync(playerName, email.Trim());
		if (string.IsNullOrWhiteSpace(claimedName))
		{
			Settings.CurrentSettings.EnableHighscoreRoaming = false;
			UpdateRoamingControls();
			return;
		}

		Settings.CurrentSettings.PlayerName = claimedName;
		Settings.CurrentSettings.PlayerEmail = email.Trim();
		playerNameEntry.Text = claimedName;
		playerEmailEntry.Text = email.Trim();
		Settings.CurrentSettings.EnableHighscoreRoaming = true;
		// Enabling roaming always turns hints off.
		Settings.CurrentSettings.EnableHints = false;
		UpdateRoamingControls();
		Settings.CurrentSettings.StoreSettings();
	}

	void HintSwitch_Toggled(System.Object sender, ToggledEventArgs e)
	{
		if (_updatingHintSwitch)
			return;

		// While roaming is on, any hint toggle is overridden back to off and the switch is
		// redrawn.
		if (Settings.CurrentSettings.EnableHighscoreRoaming)
		{
			Settings.CurrentSettings.EnableHints = false;
			UpdateRoamingControls();
			Settings.CurrentSettings.StoreSettings();
			return;
		}

		Settings.CurrentSettings.EnableHints = e.Value;
		Settings.CurrentSettings.StoreSettings();
	}

	async Task<string> ClaimPlayerNameAsync(string requestedName, string email)
	{
		try
		{
			var result = await LeaderboardService.ClaimPlayerNameAsync(requestedName, email);
			// Available returns the server's DisplayName. VerificationRequired hands off to the
			// email-code loop.
			if (result?.Available == true)
				return result.DisplayName;

			if (result?.VerificationRequired == true)
				return await VerifyPlayerNameEmailAsync(result.DisplayName, email);

			// A taken email ends the claim. It is checked before suggestions, so no suggested name
			// is offered in that case.
			if (result?.Error == "email_taken")
			{
				await DisplayAlert("E-Mail bereits verwendet", "Diese E-Mail-Adresse ist bereits mit einem anderen Spielernamen verknüpft.", "OK");
				return null;
			}

			var suggested = result?.SuggestedName;
			if (string.IsNullOrWhiteSpace(suggested))
			{
				await DisplayAlert("Name vergeben", "Dieser Spielername ist bereits vergeben und kann nur mit der hinterlegten E-Mail-Adresse wiederhergestellt werden.", "OK");
				return null;
			}

			var accepted = await DisplayAlert(
				"Name vergeben",
				$"Der Name \"{requestedName}\" ist bereits vergeben. Vorschlag: \"{suggested}\".",
				"Vorschlag verwenden",
				"Abbrechen");
			// Accepting retries the whole claim with the suggestion, which can chain further
			// suggestions until the user cancels or a name is obtained.
			return accepted ? await ClaimPlayerNameAsync(suggested, email) : null;
		}
		catch (Exception ex)
		{
			await DisplayAlert("Global Leaderboard", "Der Spielername konnte nicht geprüft werden: " + ex.Message, "OK");
			return null;
		}
	}

	async Task<string> VerifyPlayerNameEmailAsync(string requestedName, string email)
	{
		// Null from this method means failure: a cancel, a blank code, or three wrong codes.
		await DisplayAlert("E-Mail bestätigen", "Wir haben einen Bestätigungscode per E-Mail gesendet. Bei einer neuen Registrierung geht er an die eingegebene Adresse, bei einer Wiederherstellung an die bereits hinterlegte Adresse.", "OK");

		for (int attempt = 0; attempt < 3; attempt++)
		{
			var code = await DisplayPromptAsync("E-Mail bestätigen", "Bestätigungscode:", "OK", "Cancel", maxLength: 6, keyboard: Keyboard.Numeric);
			if (string.IsNullOrWhiteSpace(code))
				return null;

			// The code is checked against the name the server returned, not the name the user
			// typed.
			var result = await LeaderboardService.VerifyPlayerNameEmailAsync(requestedName, code.Trim());
			if (result?.Available == true)
				return result.DisplayName;

			await DisplayAlert("E-Mail bestätigen", "Der Bestätigungscode ist ungültig oder abgelaufen.", "OK");
		}

		return null;
	}

	void UpdateRoamingControls()
	{
		_updatingRoamingSwitch = true;
		roamingSwitch.IsToggled = Settings.CurrentSettings.EnableHighscoreRoaming;
		_updatingRoamingSwitch = false;

		// Enforces the rule that roaming excludes hints before the hint switch is redrawn from the
		// settings.
		var roamingEnabled = Settings.CurrentSettings.EnableHighscoreRoaming;
		if (roamingEnabled)
			Settings.CurrentSettings.EnableHints = false;

		_updatingHintSwitch = true;
		hintSwitch.IsToggled = Settings.CurrentSettings.EnableHints;
		_updatingHintSwitch = false;
		// With roaming on, name and email are locked and the delete button is shown. With roaming
		// off, they are editable and the button is hidden.
		hintSwitch.IsEnabled = !roamingEnabled;
		playerNameEntry.IsReadOnly = roamingEnabled;
		playerNameEntry.Opacity = 1;
		playerEmailEntry.IsReadOnly = roamingEnabled;
		playerEmailEntry.Opacity = 1;
		deleteLeaderboardUserButton.IsEnabled = roamingEnabled;
		deleteLeaderboardUserButton.IsVisible = roamingEnabled;
	}

}
