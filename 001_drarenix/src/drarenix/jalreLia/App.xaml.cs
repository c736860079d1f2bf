namespace drarenix.jalreLia;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        // Stored settings first, so the pages and the theme start from them; telemetry such as
        // "New game" needs the configured backend.
        Settings.LoadSetting();
        LeaderboardService.ConfigureAppControlCenter();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new AppShell());
    }
}
