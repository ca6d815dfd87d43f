using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using PriveRex.Linux;

[assembly: AvaloniaTestApplication(typeof(PriveRex.Tests.TestEnv))]
// One throwaway home and one site port for all: tests that install, uninstall or listen must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriveRex.Tests;

/// <summary>
/// Runs before any test: a throwaway home, and the LANDETO_* settings pointed at a local port,
/// which tests of the site's answers (collection "Site") listen on one at a time.
/// </summary>
public static class TestEnv
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "priverex-tests-" + Environment.ProcessId);
    public static int Port { get; private set; }
    public static string Base => $"http://127.0.0.1:{Port}";

    /// <summary>The repository's stubs/ folder, found above the test's output folder.</summary>
    public static string Stubs(params string[] parts)
    {
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return Path.Combine([dir, "stubs", .. parts]);
    }

    /// <summary>A left click in the middle of a shown control, as a player taps it.</summary>
    public static void Tap(Window w, Control c)
    {
        w.UpdateLayout();
        Assert.True(c.IsEffectivelyVisible);
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
    }

    /// <summary>Calls one of the window's private methods, as its own handlers do.</summary>
    public static object? Call(MainWindow w, string method, params object[] args) =>
        typeof(MainWindow).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(w, args);

    [ModuleInitializer]
    public static void Init()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(Home, ".cache"));
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", null);
        Environment.SetEnvironmentVariable("APPIMAGE", null);
        Environment.SetEnvironmentVariable("LANDETO_MANIFEST", Base + "/launcher/manifest.json");
        Environment.SetEnvironmentVariable("LANDETO_STATUS", Base + "/api/status");
        Environment.SetEnvironmentVariable("LANDETO_RELEASE", Base + "/launcher/linux.json");
        Environment.SetEnvironmentVariable("LANDETO_SITE", Base + "/");
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
