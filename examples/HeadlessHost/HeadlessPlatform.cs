// The platform's part of starting the game, for a process without a MAUI platform: a dispatcher,
// the app built by MauiProgram, its window with a stand-in handler whose MauiContext serves the
// app's services, and the shown page (MAUI sends it Appearing).
using drarenix.jalreLia;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace HeadlessHost;

public static class HeadlessPlatform
{
    public static Window Start()
    {
        DispatcherProvider.SetCurrent(new HostDispatcherProvider());
        var mauiApp = MauiProgram.CreateMauiApp();
        var context = new MauiContext(mauiApp.Services);
        var app = (IApplication)mauiApp.Services.GetRequiredService<IApplication>();
        var window = (Window)app.CreateWindow(new ActivationState(context));
        var handler = new HostWindowHandler();
        handler.SetMauiContext(context);
        window.Handler = handler;
        if (window.Page is Shell shell)
        {
            // As a platform's shell view does, the page of the shown item is created when the item
            // is shown; MAUI then sends it Appearing.
            shell.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Shell.CurrentItem))
                    ShowCurrentPage(shell);
            };
            ShowCurrentPage(shell);
        }
        return window;
    }

    static void ShowCurrentPage(Shell shell)
    {
        if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();
    }

    /// <summary>
    /// The texts a person sees on a page, one line for each label, each button ([text]) and each
    /// layout that holds only those.
    /// </summary>
    public static List<string> ScreenLines(IVisualTreeElement element, List<string>? lines = null)
    {
        lines ??= new List<string>();
        if (element is VisualElement { IsVisible: false })
            return lines;
        var children = element.GetVisualChildren();
        if (element is Label or Button || (children.Count > 0 && children.All(c => c is Label or Button)))
        {
            var texts = (element is Label or Button ? [element] : children)
                .Where(c => c is VisualElement { IsVisible: true })
                .Select(c => c is Button button ? $"[{button.Text}]" : ((Label)c).Text)
                .Where(text => !string.IsNullOrEmpty(text));
            var line = string.Join("  ", texts);
            if (line.Length > 0)
                lines.Add(line);
            return lines;
        }
        foreach (var child in children)
            ScreenLines(child, lines);
        return lines;
    }

    // The window's platform view is the Windows one (a stand-in), which the store purchase binds to.
    sealed class HostWindowHandler() : ElementHandler<IWindow, MauiWinUIWindow>(new PropertyMapper<IWindow>())
    {
        protected override MauiWinUIWindow CreatePlatformElement() => new();
    }

    sealed class HostDispatcherProvider : IDispatcherProvider
    {
        readonly HostDispatcher _dispatcher = new();

        public IDispatcher GetForCurrentThread() => _dispatcher;
    }

    // There is no UI thread: work runs on the calling thread, delayed work on the thread pool.
    sealed class HostDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => false;

        public bool Dispatch(Action action)
        {
            action();
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = Task.Delay(delay).ContinueWith(_ => action());
            return true;
        }

        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }
}
