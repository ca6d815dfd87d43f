using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace PriveRex.Linux;

public class App : Application
{
    public override void Initialize()
        => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // ClassicDesktopStyleApplicationLifetime defaults to shutting down when every window
            // is closed (OnLastWindowClose) - only the main window closing ends the app here
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // After a successful self-update, skip the update check - the check that just
            // ran was still the old one, checking again would just find the same gap and
            // start another "update" that does nothing
            var win = new MainWindow(desktop.Args is { } a && a.Contains("--after-update"));
            win.Closed += (_, _) =>
            {
                SingleInstance.Release();
                // On some compositors the process doesn't exit on its own
                Environment.Exit(0);
            };
            desktop.MainWindow = win;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
