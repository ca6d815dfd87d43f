using System.Diagnostics;
using System.Text.RegularExpressions;

namespace PriveRex;

/// <summary>Finds the Steam installation, Valheim and where Steam itself is.</summary>
public static class SteamLocator
{
    /// <summary>
    /// Steam's numeric app id for Valheim, kept as a string for use in commands and paths.
    /// </summary>
    public const string ValheimAppId = "892970";
    public const string FlatpakSteam = "flatpak:com.valvesoftware.Steam";
    public const string GameExeName = "valheim.x86_64";

    /// <summary>
    /// A folder counts as a Valheim install only when the Linux game executable sits directly
    /// inside it.
    /// </summary>
    public static bool IsValheimDir(string dir) => File.Exists(Path.Combine(dir, GameExeName));

    // First existing Steam directory that holds steamapps. ~/.local/share/Steam is real and the
    // old ~/.steam* locations are usually symlinks to it, so the link target is returned; the
    // last candidate is inside the Flatpak sandbox (~/.var/app/...)
    public static string? SteamDir()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var candidate in new[]
                 {
                     Path.Combine(home, ".local", "share", "Steam"),
                     Path.Combine(home, ".steam", "steam"),
                     Path.Combine(home, ".steam", "root"),
                     Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam"),
                 })
            if (Directory.Exists(Path.Combine(candidate, "steamapps")))
                try { return new DirectoryInfo(candidate).ResolveLinkTarget(true)?.FullName ?? candidate; }
                catch { return candidate; }
        return null;
    }

    // Flatpak Steam keeps its data under ~/.var/app/com.valvesoftware.Steam, native under
    // ~/.local/share/Steam or ~/.steam
    public static bool IsFlatpak(string steamDir) => steamDir.Contains("/.var/app/com.valvesoftware.Steam/", StringComparison.Ordinal);

    // Native steam binary on PATH (Ubuntu puts it in /usr/games, not everywhere), the classic
    // /usr/bin/steam, or the Flatpak marker
    public static string? SteamExe()
    {
        var steamDir = SteamDir();
        if (steamDir is null) return null;
        if (IsFlatpak(steamDir)) return FlatpakSteam;
        // PATH entries are scanned in order, so the first folder holding a "steam" file wins;
        // empty entries from "::" are dropped.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = Path.Combine(dir, "steam");
            if (File.Exists(p)) return p;
        }
        // Reached only for native Steam with nothing on PATH; null means Steam data exists but no
        // binary was found.
        return File.Exists("/usr/bin/steam") ? "/usr/bin/steam" : null;
    }

    public static string? FindValheim()
    {
        var steamDir = SteamDir();
        if (steamDir is null) return null;
        var libraries = new List<string> { steamDir };
        // Extra library folders are recorded in steamapps/libraryfolders.vdf as "path" entries
        var vdf = Path.Combine(steamDir, "steamapps", "libraryfolders.vdf");
        // A missing or unreadable-format vdf just leaves the main Steam folder as the only
        // library; the lazy ".+?" stops at the first closing quote.
        if (File.Exists(vdf))
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"(.+?)\""))
                libraries.Add(m.Groups[1].Value);

        // The main folder may also be listed in the vdf, so duplicates are dropped before probing;
        // the first library holding the game wins.
        foreach (var lib in libraries.Distinct(StringComparer.Ordinal))
        {
            var dir = Path.Combine(lib, "steamapps", "common", "Valheim");
            if (IsValheimDir(dir)) return dir;
        }
        return null;
    }

    public static bool IsRunning(string processName)
    {
        // Each Process holds OS handles, so every returned object is disposed even though only the
        // count matters.
        var procs = Process.GetProcessesByName(processName);
        var any = procs.Length > 0;
        foreach (var p in procs) p.Dispose();
        return any;
    }

    // Both names, since newer Steam also runs a separate steamwebhelper process
    public static bool IsSteamRunning() => IsRunning("steam") || IsRunning("steamwebhelper");
}
