using System.Diagnostics;
using System.Security.Cryptography;

namespace PriveRex;

/// <summary>
/// Установка: AppImage в папку лаунчера, запуск из распакованной копии (runtime/), ярлык в меню, удаление.
/// </summary>
public static class Installer
{
    public static string InstalledAppImage => Path.Combine(Platform.AppDir(), "vala-launcher.AppImage");
    public static bool IsInstalled => File.Exists(InstalledAppImage);
    public static bool RunningFromInstalled => SelfUpdate.Supported && SelfUpdate.ExePath == InstalledAppImage;

    /// <summary>Запущен из самого файла AppImage (ярлык), а не из runtime/ — надо передать управление.</summary>
    public static bool RunningFromBootstrap => RunningFromInstalled && OwnRuntime == null;

    private static string RuntimeRoot => Path.Combine(Platform.AppDir(), "runtime");

    // Each build unpacks into its own folder, named by its hash, so no FUSE mount is needed and
    // an update can replace the AppImage while the old version still runs from its folder.
    private static string RuntimeOf(string appImage)
    {
        using var f = File.OpenRead(appImage);
        return Path.Combine(RuntimeRoot, Convert.ToHexStringLower(SHA256.HashData(f))[..16]);
    }

    /// <summary>Папка runtime/&lt;hash&gt;, из которой работает этот процесс; null — не из неё.</summary>
    private static string? OwnRuntime
    {
        get
        {
            string root = RuntimeRoot + "/", b = AppContext.BaseDirectory;
            return b.StartsWith(root, StringComparison.Ordinal) ? root + b[root.Length..].Split('/')[0] : null;
        }
    }

    public static void PrepareRuntime(string appImage)
    {
        string dir = RuntimeOf(appImage);
        if (File.Exists(Path.Combine(dir, "AppRun"))) return;
        // Unpacked beside the target, on the same disk, so the final move is one rename.
        string tmp = Path.Combine(RuntimeRoot, ".tmp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try
        {
            var psi = new ProcessStartInfo(appImage, "--appimage-extract")
                { WorkingDirectory = tmp, UseShellExecute = false, RedirectStandardOutput = true };
            using var p = Process.Start(psi)!;
            p.StandardOutput.ReadToEnd();   // the runtime lists every file it unpacks
            p.WaitForExit();
            string root = Path.Combine(tmp, "squashfs-root");
            if (p.ExitCode != 0 || !File.Exists(Path.Combine(root, "AppRun")))
                throw new InvalidOperationException($"Не удалось распаковать лаунчер (код {p.ExitCode})");
            // Another copy may have unpacked the same build meanwhile; its folder is kept.
            try { Directory.Move(root, dir); }
            catch (IOException) when (Directory.Exists(dir)) { }
        }
        finally { Directory.Delete(tmp, true); }
    }

    /// <summary>Передаёт управление установленной копии; после обмена — с --after-update.</summary>
    public static void StartInstalled()
    {
        SingleInstance.Release();
        string[] args = File.Exists(InstalledAppImage + ".old") ? new[] { SelfUpdate.AfterUpdateArg } : Array.Empty<string>();
        Spawn.Detached(Path.Combine(RuntimeOf(InstalledAppImage), "AppRun"), args,
            new Dictionary<string, string> { ["APPIMAGE"] = InstalledAppImage }, null);
    }

    /// <summary>Runtime-папки старых версий: остаются текущая и та, из которой работаем.</summary>
    public static void CleanupStaleRuntime()
    {
        if (!Directory.Exists(RuntimeRoot)) return;
        string? current = IsInstalled ? RuntimeOf(InstalledAppImage) : null, own = OwnRuntime;
        foreach (string dir in Directory.GetDirectories(RuntimeRoot))
            if (dir != current && dir != own)
                try { Directory.Delete(dir, true); } catch { }
    }

    /// <summary>Старые версии ставили лаунчер в ~/Applications.</summary>
    public static void CleanupLegacyAppImage()
    {
        string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Applications", "vala-launcher.AppImage");
        if (IsInstalled && File.Exists(legacy)) File.Delete(legacy);
    }

    // AppDir() is <XDG_DATA_HOME or ~/.local/share>/<name>, so its parent is the data folder.
    private static string DataDir => Path.GetDirectoryName(Platform.AppDir())!;
    private static string IconPath => Path.Combine(DataDir, "icons", "hicolor", "256x256", "apps", "vala-launcher.png");
    private static string DesktopPath => Path.Combine(DataDir, "applications", "vala-launcher.desktop");

    public static void RefreshDesktopEntry(byte[] icon)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(IconPath)!);
        File.WriteAllBytes(IconPath, icon);
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopPath)!);
        File.WriteAllText(DesktopPath,
            "[Desktop Entry]\nType=Application\nName=vala\n" +
            $"Exec=\"{InstalledAppImage}\"\nIcon=vala-launcher\nTerminal=false\nCategories=Game;\n");
    }

    public static void Install(byte[] icon)
    {
        if (!SelfUpdate.Supported) throw new InvalidOperationException("лаунчер запущен не из AppImage");
        Directory.CreateDirectory(Platform.AppDir());
        // Copied under another name first, so a broken copy never takes the installed name.
        string tmp = InstalledAppImage + ".tmp";
        File.Copy(SelfUpdate.ExePath, tmp, true);
        File.Move(tmp, InstalledAppImage, true);
        Updater.MakeExecutable(InstalledAppImage);
        PrepareRuntime(InstalledAppImage);
        RefreshDesktopEntry(icon);
    }

    /// <summary>Удаляет всё своё: ярлык, иконку, папку лаунчера и кэш. Папку игры и сохранения не трогает.</summary>
    public static void Uninstall(bool fromLauncher)
    {
        if (fromLauncher) SingleInstance.ReleaseAndDelete();
        // File.Delete throws when the folder is missing, as it is for a copy that was never installed.
        if (File.Exists(DesktopPath)) File.Delete(DesktopPath);
        if (File.Exists(IconPath)) File.Delete(IconPath);
        foreach (string dir in new[] { Platform.AppDir(), Platform.CacheDir() })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }
}
