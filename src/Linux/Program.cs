using System;
using Avalonia;

namespace PriveRex.Linux;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        CrashLog.Install();
        // A second copy quits at once; the first one keeps the lock until it exits.
        if (!SingleInstance.TryAcquire()) return;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect();
}
