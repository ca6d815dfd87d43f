/*
 * Decides which manifest paths the updater must skip: any path with a save directory segment or a
 * save-file suffix, plus everything under game/ in debug builds.
 */
using System;
using System.Linq;

namespace PriveRex;

/// <summary>
/// Защита сохранений игрока: такие пути обновление не трогает.
/// </summary>
internal static class Safety
{
    private static readonly string[] SaveDirs = { "characters", "characters_local", "worlds", "worlds_local", "irongate", "userdata" };
    private static readonly string[] SaveSuffixes = { ".fch", ".fwl", ".fch.old", ".fwl.old", ".fch.bak", ".fwl.bak" };

    public static bool IsSavePath(string path)
    {
        // Segments are compared case-insensitively after unifying separators, so
        // "game\Worlds\x.txt" matches on "Worlds"; an empty path matches nothing.
        string[] parts = path.Replace('\\', '/').Split('/', System.StringSplitOptions.RemoveEmptyEntries);
        foreach (string p in parts)
            if (SaveDirs.Contains(p, System.StringComparer.OrdinalIgnoreCase)) return true;
        string name = parts.Length > 0 ? parts[^1] : "";
        return SaveSuffixes.Any(s => name.EndsWith(s, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>В отладке файлы из game/ не качаются.</summary>
    public static bool Blocked(string manifestPath)
        => IsSavePath(manifestPath) || (Endpoints.IsDebug && manifestPath.StartsWith("game/", System.StringComparison.Ordinal));

    public static string DebugSaveDir(string appDir)
    {
        // CreateDirectory does nothing when saves already exists, so repeated calls return the
        // same path.
        string overlay = System.IO.Path.Combine(appDir, "saves");
        System.IO.Directory.CreateDirectory(overlay);
        return overlay;
    }
}
