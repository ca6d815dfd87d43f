using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace PriveRex;

// A silent process death is the hardest launcher bug to diagnose. Record any
// unhandled .NET exception to the cache dir, so the user has something
// concrete to report.
public static class CrashLog
{
    /// <summary>
    /// The file lives beside the rest of the cache, so it is found and cleared along with it.
    /// </summary>
    public static string LogPath => Path.Combine(Platform.CacheDir(), "launcher.log");

    public static void Install()
    {
        // ExceptionObject may be a non-Exception object; the cast then yields null and Write skips
        // it.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write(e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => Write(e.Exception);
    }

    public static void Write(Exception ex)
    {
        if (ex == null) return;
        try
        {
            Directory.CreateDirectory(Platform.CacheDir());
            // Past 512 KB the whole log is dropped and started fresh, so it stays bounded without
            // rotation.
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 512 * 1024)
                File.Delete(LogPath);
            File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] v{Net.Version}\n{ex}\n\n");
        }
        catch { }
    }
}
