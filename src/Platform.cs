/*
 * Resolves per-user data, cache and runtime directories by the XDG base directory rules. When the
 * variables are unset or empty it falls back to ~/.local/share and ~/.cache, and debug builds use
 * a separate folder name.
 */
using System;
using System.Text.Json;

namespace PriveRex;

public static class Platform
{
    public static string AppDir()
    {
        string data = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(data))
            data = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share");
        return System.IO.Path.Combine(data, Dir);
    }

    public static string ProfileDir() => System.IO.Path.Combine(AppDir(), "profile");

    public static string CacheDir()
    {
        string cache = System.Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        if (string.IsNullOrEmpty(cache))
            cache = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".cache");
        return System.IO.Path.Combine(cache, Dir);
    }

    private static string Dir => Endpoints.IsDebug ? "PriveRexDebug" : "PriveRex";

    /// <summary>XDG_RUNTIME_DIR, если он есть. Без него — кэш.</summary>
    public static string RuntimeDir()
    {
        string run = System.Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // A runtime directory variable naming a directory that does not exist is ignored in favour
        // of the cache directory.
        return !string.IsNullOrEmpty(run) && System.IO.Directory.Exists(run) ? run : CacheDir();
    }
}
