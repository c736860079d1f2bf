/*
 * Main menu page that lets the player change board size and color count, start a game, open
 * settings, buy the ad-free option and view high scores for the current settings. The size and
 * color buttons change the shared settings, then rebuild the score table and the button captions.
 * UpdateHighScoresAsync merges local scores with the online leaderboard when roaming is on, and
 * redraws the grid only when the merged list changes. OnAppearing refreshes the ad-free button and
 * the scores, then re-polls a few times while a global score upload is pending.
 */
using System.Linq;
using Microsoft.Maui.Controls;
using drarenix.Tools;
using drarenix.jalreLia.Resources.Localization;

namespace drarenix.jalreLia
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Static, so it is shared by every MainPage instance: each game start lowers it, and the
        /// rating prompt becomes possible once it reaches zero, after five starts.
        /// </summary>
        static int ratingcounter = 5;
        /// <summary>
        /// Also static, so the rating prompt is offered at most once per process, even if the page
        /// is recreated.
        /// </summary>
        static bool ratingshown = false;
        /// <summary>
        /// Key of the last score list drawn into scoreGrid; UpdateHighScoresAsync compares against
        /// it so repeated refreshes don't rebuild identical rows.
        /// </summary>
        private string? renderedHighScoreSignature;
        /// <summary>
        /// Guards against a second tap starting another navigation before the first has finished.
        /// </summary>
        private bool _isStartingGame;


        public MainPage()
        {
            InitializeComponent();
            // Local scores must be loaded before the first score table is built in OnAppearing.
            ScoreEntry.ReadScores();
            Update();
            if (GameManager.AdFree)
                button_Copy3.IsVisible = false;
        }

        private async void button_Copy2_Click(object sender, EventArgs e)
        {
            if (_isStartingGame)
                return;

            _isStartingGame = true;
            button_Copy2.IsEnabled = false;
            try
            {
                var size = Settings.CurrentSettings.Size;
                var colors = Settings.CurrentSettings.NumColors;
                // Size and colors are read before the background task runs, so the event reports
                // the settings that were current at the tap.
                _ = Task.Run(() => Monitoring.SendAppEvent("New game", new Dictionary<string, string>
                {
                    { "Size", size.ToString() },
                    { "Colors", colors.ToString() }
                }));

                ratingcounter--;
                await Shell.Current.GoToAsync("//GamePage");
            }
            finally
            {
                // Reset in finally so the button works again even if navigation throws.
                _isStartingGame = false;
                button_Copy2.IsEnabled = true;
            }
        }

        private async void buyAdfreeButton_Click(object sender, EventArgs e)
        {
            button_Copy3.IsEnabled = false;
            try
            {
                if (!GameManager.AdFree)
                {
                    // On failure the store leaves a reason in LastAdFreePurchaseMessage, and it is
                    // shown below; a generic text is used when that reason is blank.
                    var purchased = await StoreTools.PurchaseAdFreeAsync();
                    if (purchased)
                    {
                        GameManager.AdFree = true;
                        button_Copy3.IsVisible = false;
                    }
                    else
                    {
                        var message = string.IsNullOrWhiteSpace(StoreTools.LastAdFreePurchaseMessage)
                            ? "The purchase could not be started."
                            : StoreTools.LastAdFreePurchaseMessage;
                        await DisplayAlertAsync("Ad-free purchase", message, "OK");
                    }
                }
                else
                {
                    // Already ad-free: the button is only hidden, with no store call.
                    button_Copy3.IsVisible = false;
                }
            }
            finally
            {
                button_Copy3.IsEnabled = true;
            }
        }

        private async Task RefreshAdFreePurchaseAsync()
        {
            // Visibility follows the store's answer rather than GameManager.AdFree, so a purchase
            // made elsewhere also hides the button.
            button_Copy3.IsVisible = !await StoreTools.IsAdFreePurchasedAsync();
        }

        private async void button_Copy_Click(object sender, EventArgs e)
        {
            Settings.CurrentSettings.NumColors++;
            // Color count cycles 3, 4, 5, 6, then back to 3.
            if (Settings.CurrentSettings.NumColors > 6)
                Settings.CurrentSettings.NumColors = 3;
            await UpdateHighScoresAsync();
            Update();
        }

        public async Task UpdateHighScoresAsync()
        {
            // Difficulty key that scores are stored under: colors times 100 plus twice the size,
            // e.g. 4 colors on a 10x10 board gives 420.
            int currentdif = Settings.CurrentSettings.NumColors * 100 + Settings.CurrentSettings.Size + Settings.CurrentSettings.Size;
            List<HighScoreRow> scores = new List<HighScoreRow>();

            foreach (var hs in ScoreEntry.HighScores)
            {
                if (hs.Difficult == currentdif)
                    scores.Add(new HighScoreRow(hs.Name, hs.Score, "Local", hs.GetString()));
            }

            LeaderboardEntry? playerEntry = null;
            if (Settings.CurrentSettings.EnableHighscoreRoaming)
            {
                // Requests up to 25 global entries for this key; the final list is cut to 10 after
                // merging.
                var global = await LeaderboardService.GetLeaderboardResultAsync(currentdif, 25, true);
                playerEntry = global.PlayerEntry;
                foreach (var entry in global.Entries)
                    scores.Add(new HighScoreRow(entry.DisplayName, entry.Score, "Global"));
            }

            // Rows with the same name and score are treated as one entry: the local copy and the
            // global copy collapse into a single row whose Source reads like "Local/Global" and
            // which keeps the local key.
            var merged = scores
                .GroupBy(s => s.Name + "|" + s.Score)
                .Select(g =>
                {
                    var first = g.First();
                    var source = string.Join("/", g.Select(s => s.Source).Distinct());
                    return new HighScoreRow(first.Name, first.Score, source, g.FirstOrDefault(s => s.LocalKey != null)?.LocalKey);
                })
                .OrderByDescending(s => s.Score)
                .ThenBy(s => s.Name)
                .Take(10)
                .ToList();

            // A player inside the top 10 stays in the list without a duplicate row.
            if (Settings.CurrentSettings.EnableHighscoreRoaming && playerEntry != null
                && !merged.Any(s => s.Name == playerEntry.DisplayName && s.Score == playerEntry.Score))
            {
                merged.Add(HighScoreRow.Separator());
                merged.Add(new HighScoreRow(playerEntry.DisplayName, playerEntry.Score, "Global", null, playerEntry.Position));
            }

            scores = merged;
            // Includes LastScoreEntry so the highlight is redrawn when the latest score changes
            // even if the rows themselves do not.
            var signature = currentdif + "|" + GameManager.LastScoreEntry + "|" + string.Join("~", scores.Select(score =>
                score.IsSeparator ? "separator" : $"{score.Position}|{score.Name}|{score.Score}|{score.Source}|{score.LocalKey}"));
            if (signature == renderedHighScoreSignature)
                return;
            renderedHighScoreSignature = signature;

            scoreGrid.Children.Clear();
            scoreGrid.RowDefinitions.Clear();

            // At least one row is built, so an empty list shows the "no high scores" text.
            int rowCount = System.Math.Max(scores.Count, 1);
            for (int i = 0; i < rowCount; i++)
            {
                scoreGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var hasScore = i < scores.Count;
                var scoreRow = hasScore ? scores[i] : null;
                var isSeparator = scoreRow?.IsSeparator == true;
                // Only the row whose local key matches the most recently saved score is
                // highlighted; global-only rows have no key and never match.
                var isLastScore = hasScore &&
                    !string.IsNullOrEmpty(GameManager.LastScoreEntry) &&
                    scoreRow?.LocalKey == GameManager.LastScoreEntry;
                var accentColor = (Color)Application.Current!.Resources["LastScoreBrush"];

                var rowGrid = new Grid
                {
                    Padding = isSeparator ? new Thickness(10, 10, 10, 2) : new Thickness(10, 4),
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(36) },
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = new GridLength(28) },
                        new ColumnDefinition { Width = GridLength.Auto }
                    }
                };

                var positionLabel = new Label();
                // Rows with a server position show it; other rows use their list index plus one,
                // e.g. the third row shows "3.".
                positionLabel.Text = isSeparator ? "..." : hasScore ? $"{(scoreRow!.Position > 0 ? scoreRow.Position : i + 1)}." : "";
                positionLabel.FontSize = 14;
                positionLabel.VerticalOptions = LayoutOptions.Center;
                positionLabel.HorizontalOptions = LayoutOptions.Center;
                positionLabel.Margin = new Thickness(0, 0, 4, 0);

                var nameLabel = new Label
                {
                    Text = isSeparator ? "" : hasScore ? scoreRow!.Name : AppResources.NOHIGHSCORES,
                    FontSize = 15,
                    FontAttributes = isLastScore ? Microsoft.Maui.Controls.FontAttributes.Bold : Microsoft.Maui.Controls.FontAttributes.None
                };
                nameLabel.VerticalOptions = LayoutOptions.Center;
                nameLabel.HorizontalOptions = LayoutOptions.Start;

                var sourceLabel = new Label
                {
                    Text = !isSeparator && hasScore && scoreRow!.Source.Contains("Global", StringComparison.OrdinalIgnoreCase) ? "🌐" : "",
                    FontSize = 12
                };
                sourceLabel.VerticalOptions = LayoutOptions.Center;
                sourceLabel.HorizontalOptions = LayoutOptions.Center;

                var scoreLabel = new Label
                {
                    Text = isSeparator ? "" : hasScore ? scoreRow!.Score.ToString() : "",
                    FontSize = 15,
                    FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold
                };
                scoreLabel.VerticalOptions = LayoutOptions.Center;
                scoreLabel.HorizontalOptions = LayoutOptions.End;

                if (isLastScore)
                {
                    positionLabel.TextColor = accentColor;
                    nameLabel.TextColor = accentColor;
                    sourceLabel.TextColor = accentColor;
                    scoreLabel.TextColor = accentColor;
                }

                rowGrid.Add(positionLabel, 0, 0);
                rowGrid.Add(nameLabel, 1, 0);
                rowGrid.Add(sourceLabel, 2, 0);
                rowGrid.Add(scoreLabel, 3, 0);

                scoreGrid.Children.Add(rowGrid);
                Grid.SetRow(rowGrid, i);
            }

            // Runs only after the grid is drawn; it needs at least five game starts, no earlier
            // successful rating, and no prompt already shown in this process.
            if (!Settings.CurrentSettings.CustomerRatingSuccessful && ratingcounter <= 0 && !ratingshown)
            {
                ratingshown = true;
                bool rating = await ShowRatingReviewDialog();
                Settings.CurrentSettings.CustomerRatingSuccessful = rating;
                // The dialog result is stored right away, so a positive result suppresses the
                // prompt in later sessions too.
                Settings.CurrentSettings.StoreSettings();
            }
        }

        public async Task<bool> ShowRatingReviewDialog()
        {
            // Always reports false, so CustomerRatingSuccessful is stored as false whenever the
            // prompt runs.
            return false;
        }

        public void Update()
        {
            // Size is shown as a square board, e.g. "Size: 10x10".
            mySizeButton.Text = AppResources.Size + ": " + Settings.CurrentSettings.Size.ToString() + "x" + Settings.CurrentSettings.Size.ToString();
            myColorButton.Text = AppResources.colors + ": " + Settings.CurrentSettings.NumColors.ToString();
        }


        private async void button_Copy4_Click(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("SettingsPage");
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // The store query and the first score refresh run on every return to this page, not
            // just once at construction.
            await RefreshAdFreePurchaseAsync();
            await UpdateHighScoresAsync();

            if (GameManager.GlobalScoreRefreshPending)
            {
                // Re-polls about 0.75 s, 2.25 s and 5.25 s after the first refresh so that a score
                // uploaded at the end of a game can appear once the server has it.
                var retryDelaysInMilliseconds = new[] { 750, 1_500, 3_000 };
                foreach (var delayMilliseconds in retryDelaysInMilliseconds)
                {
                    await Task.Delay(delayMilliseconds);
                    // Stops as soon as the user leaves this page; the pending flag then stays set,
                    // so the polling starts again on the next appearance.
                    if (Shell.Current?.CurrentPage != this)
                        return;

                    await UpdateHighScoresAsync();
                }

                // Cleared only after all three polls have finished.
                GameManager.MarkGlobalScoreRefreshCompleted();
            }
        }


        private async void mySizeButton_Clicked(object sender, EventArgs e)
        {
            Settings.CurrentSettings.Size++;
            // Board size cycles 8 through 12, then back to 8.
            if (Settings.CurrentSettings.Size > 12)
                Settings.CurrentSettings.Size = 8;
            await UpdateHighScoresAsync();
            Update();
        }
    }
}
