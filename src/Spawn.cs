/*
 * Starts programs detached through setsid -f. Open descriptors are first marked close-on-exec so
 * the child inherits none beyond the standard streams. AppImage variables are then removed, caller
 * overrides applied, and the short-lived setsid process awaited.
 */
using System;

namespace PriveRex;

/// <summary>
/// Запуск отвязанного процесса через setsid -f: без унаследованных дескрипторов и переменных AppImage.
/// </summary>
public static class Spawn
{
    private static readonly string[] AppImageVariables = { "APPIMAGE", "APPDIR", "ARGV0", "OWD", "APPIMAGE_UUID" };

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int fcntl(int fd, int cmd, int arg);
    private const int F_GETFD = 1, F_SETFD = 2, FD_CLOEXEC = 1;

    /// <summary>Родительский замок попадает во все дочерние — CLOEXEC не выставлен.</summary>
    public static void DontInheritOpenFiles()
    {
        try
        {
            foreach (string entry in System.IO.Directory.EnumerateFileSystemEntries("/proc/self/fd"))
            {
                // Descriptors 0 to 2 stay inheritable; the rest get FD_CLOEXEC unless fcntl fails
                // (negative flags) or it is already set, keeping the other flag bits.
                if (!int.TryParse(System.IO.Path.GetFileName(entry), out int fd) || fd <= 2) continue;
                int flags = fcntl(fd, F_GETFD, 0);
                if (flags >= 0 && (flags & FD_CLOEXEC) == 0) fcntl(fd, F_SETFD, flags | FD_CLOEXEC);
            }
        }
        catch { }
    }

    public static void Detached(string file, params string[] args) => Detached(file, args, null, null);

    public static void Detached(string file, string[] args,
        System.Collections.Generic.IDictionary<string, string> environment, string? workingDirectory)
    {
        DontInheritOpenFiles();
        var psi = new System.Diagnostics.ProcessStartInfo("setsid")
        {
            UseShellExecute = false,
            WorkingDirectory = workingDirectory ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile)
        };
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add(file);
        foreach (string a in args) psi.ArgumentList.Add(a);
        // Removal happens before caller overrides, so a caller can still set these variables
        // explicitly.
        foreach (string v in AppImageVariables) psi.Environment.Remove(v);
        if (environment != null)
            foreach (var (k, v) in environment) psi.Environment[k] = v;

        using var process = System.Diagnostics.Process.Start(psi);
        // Waits at most 5 seconds for setsid itself; the started program keeps running on its own.
        process?.WaitForExit(5000);   // setsid -f завершается сразу
    }
}
