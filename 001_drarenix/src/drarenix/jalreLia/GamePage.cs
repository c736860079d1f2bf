/*
 * Hosts a bubble game on a square canvas: each time the page appears it builds a new grid from the
 * current settings and sizes the canvas rows and columns to match. Update keeps the score label
 * and the undo/restart button in step with the grid, and UpdateCanvas keeps the canvas square
 * within the page. EnterName records or submits the score when a game ends, first asking for a
 * player name if no valid one is stored and roaming is off. The hint controls run an async search
 * at the slider's depth, and a flag plus a busy state stop two runs from overlapping.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using drarenix.jalreLia.Resources.Localization;
using System.Collections.Concurrent;

namespace drarenix.jalreLia;

public partial class GamePage : ContentPage
{
    /// <summary>
    /// Set by the constructor, so it refers to the most recently built page; myNewButton_Click
    /// shows ads through it.
    /// </summary>
    public static GamePage Current;
    /// <summary>
    /// Null until StartGame runs; Update and hintButton_Click return early while it is null.
    /// </summary>
    public static BubbleGrid MyGrid = null;
    public static float ScreenScaling;
    private bool _isHintRunning;
    /// <summary>
    /// Quit presses before this instant are ignored; OnAppearing moves it 700 ms ahead.
    /// </summary>
    private DateTime _ignoreQuitUntil = DateTime.MinValue;

    public GamePage()
    {
        InitializeComponent();
        Current = this;
    }

    public void ShowVideoAd()
    {
        AdsService.ShowInterstitial();
    }

    public void StartGame()
    {
        // Replaces the grid, then rebuilds the canvas layout so that a Size of 8 gives 8 rows and
        // 8 columns.
        MyGrid = new BubbleGrid(Settings.CurrentSettings.NumColors, Settings.CurrentSettings.Size, myCanvas);
        UpdateHintControlsVisibility();
        ResetHintStatus();
        myCanvas.RowDefinitions.Clear();
        myCanvas.ColumnDefinitions.Clear();
        for (int i = 0; i < Settings.CurrentSettings.Size; i++)
        {
            myCanvas.RowDefinitions.Add(new RowDefinition());
            myCanvas.ColumnDefinitions.Add(new ColumnDefinition());
        }
        Update();
    }

    private void UpdateCanvas()
    {
        // The side length comes from myCanvasRef's height, capped at MainGrid's width minus 10; a
        // height of 600 in a 500-wide grid gives a 490 by 490 canvas. A height under 1 means
        // layout has not run yet, so nothing changes.
        double width = myCanvasRef.Height;
        if (width < 1) return;
        if (width + 10 > MainGrid.Width)
        {
            width = MainGrid.Width - 10;
        }
        myCanvas.WidthRequest = width;
        myCanvas.HeightRequest = width;
    }

    public void Update()
    {
        if (MyGrid == null)
        {
            return;
        }

        // A pending highlight score is shown as "+ n" after the current score.
        if (MyGrid.HighlightScore > 0)
            myScoreText.Text = AppResources.score + ": " + MyGrid.MyScore.ToString() + " + " + MyGrid.HighlightScore.ToString();
        else
            myScoreText.Text = AppResources.score + ": " + MyGrid.MyScore.ToString();

        // The same button undoes while the grid has a step to go back to, and restarts otherwise.
        if (MyGrid.IsUndoPossible)
            myNewButton.Text = AppResources.undo;
        else
            myNewButton.Text = AppResources.restart;
    }

    public async void EnterName(bool addLocalHighScore)
    {
        // With roaming on, the score is stored or submitted and the game ends without asking for a
        // name.
        if (Settings.CurrentSettings.EnableHighscoreRoaming)
        {
            if (addLocalHighScore)
            {
                await GameManager.AddScoreAsync(submitGlobalScore: true);
            }
            else
            {
                await GameManager.SubmitGlobalScoreAsync();
            }

            GameManager.EndGame();
            return;
        }

        var playerName = Settings.CurrentSettings.PlayerName;
        bool hasStoredPlayerName = Settings.IsValidPlayerName(playerName);

        // Cancel returns null and falls back to the stored name, and blank input becomes
        // "Niemand". Any other input is sanitized. A name that is still invalid shows an alert and
        // prompts again.
        while (!hasStoredPlayerName)
        {
            playerName = await DisplayPromptAsync(
                "New high score",
                "What's your name?",
                "OK",
                "Cancel",
                initialValue: Settings.CurrentSettings.PlayerName);

            if (playerName == null)
            {
                playerName = Settings.CurrentSettings.PlayerName;
            }

            if (string.IsNullOrWhiteSpace(playerName))
            {
                playerName = "Niemand";
            }
            else
            {
                playerName = Settings.SanitizePlayerName(playerName);
            }

            if (Settings.IsValidPlayerName(playerName))
            {
                break;
            }

            await DisplayAlertAsync("Invalid name", "The player name may contain letters and numbers only.", "OK");
        }

        // The name is saved only when it was entered in this call.
        if (!hasStoredPlayerName)
        {
            Settings.CurrentSettings.PlayerName = playerName;
            Settings.CurrentSettings.StoreSettings();
        }

        if (addLocalHighScore)
        {
            await GameManager.AddScoreAsync(Settings.CurrentSettings.EnableHighscoreRoaming);
        }
        else if (Settings.CurrentSettings.EnableHighscoreRoaming)
        {
            await GameManager.SubmitGlobalScoreAsync();
        }
        GameManager.EndGame();
    }

    private void myNewButton_Click(object sender, EventArgs e)
    {
        if (MyGrid.IsUndoPossible)
        {
            MyGrid.GoBack();
        }
        else
        {
            MyGrid.Clear();
            Random rand = new Random();
            // NextDouble above 0.7 shows an interstitial on roughly 30% of restarts when ads are
            // enabled.
            if (!GameManager.AdFree && rand.NextDouble() > 0.7)
            {
                Current.ShowVideoAd();
            }
        }
        Update();
    }

    private void button_Click(object sender, EventArgs e)
    {
        if (DateTime.UtcNow < _ignoreQuitUntil)
        {
            return;
        }

        GameManager.EndGame();
    }

    private void interstitialAd_OnAdClosed(object sender, EventArgs e)
    {
        myCanvas.IsVisible = true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Set before StartGame so that the quit delay also covers the time spent building the
        // grid.
        _ignoreQuitUntil = DateTime.UtcNow.AddMilliseconds(700);
        UpdateHintControlsVisibility();
        StartGame();
        UpdateCanvas();
    }

    private void ContentPage_SizeChanged(object sender, EventArgs e)
    {
        UpdateCanvas();
    }

    private void myCanvasRef_SizeChanged(object sender, EventArgs e)
    {
        UpdateCanvas();
    }

    private async void hintButton_Click(object sender, EventArgs e)
    {
        if (_isHintRunning ||
            !Settings.CurrentSettings.EnableHints ||
            Settings.CurrentSettings.EnableHighscoreRoaming ||
            MyGrid == null)
        {
            return;
        }

        // The slider value is rounded to the nearest whole depth, so 2.6 becomes 3.
        int depth = (int)Math.Round(hintDepthSlider.Value);
        _isHintRunning = true;
        SetHintBusyState(true);

        try
        {
            await MyGrid.ShowHintAsync(depth);
        }
        finally
        {
            _isHintRunning = false;
            SetHintBusyState(false);
        }
    }

    private void hintDepthSlider_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        int depth = (int)Math.Round(e.NewValue);
        hintDepthLabel.Text = $"Depth: {depth}";
    }

    private void UpdateHintControlsVisibility()
    {
        bool showHintControls = Settings.CurrentSettings.EnableHints && !Settings.CurrentSettings.EnableHighscoreRoaming;
        // Collapses the row to zero height under the same conditions that make hintButton_Click
        // return early.
        HintControlsGridRow.Height = showHintControls ? 56 : 0;
        hintControlsRow.IsVisible = showHintControls;
        hintButton.IsVisible = showHintControls;
        hintDepthPanel.IsVisible = showHintControls;

        if (!showHintControls)
        {
            ResetHintStatus();
            return;
        }

        // When a hint is still running, its spinner is left alone.
        if (!_isHintRunning)
        {
            SetHintBusyState(false);
        }
    }

    private void ResetHintStatus()
    {
        _isHintRunning = false;
        SetHintBusyState(false);
        hintProgressLabel.Text = string.Empty;
    }

    private void SetHintBusyState(bool isBusy)
    {
        hintButton.IsEnabled = !isBusy;
        hintSpinner.IsRunning = isBusy;
        hintSpinner.IsVisible = isBusy;
    }
}
