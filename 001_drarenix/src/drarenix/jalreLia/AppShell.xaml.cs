namespace drarenix.jalreLia;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        // Pushed on top of the main page with GoToAsync("SettingsPage") and left with "..".
        Routing.RegisterRoute("SettingsPage", typeof(SettingsPage));
    }
}
