using System;

namespace PriveRex;

/// <summary>
/// Самообновление — только когда работаем из AppImage.
/// Замена — переименованием: работающий образ на запись не открывается.
/// </summary>
public static class SelfUpdate
{
    public const string AfterUpdateArg = "--after-update";

    /// <summary>Не AppImage — обновляться нельзя.</summary>
    public static bool Supported => AppImagePath != null;

    /// <summary>Путь лаунчера, который заменяется при обновлении.</summary>
    public static string ExePath => AppImagePath ?? System.Environment.ProcessPath
        ?? throw new System.InvalidOperationException("Не удалось определить путь к лаунчеру");

    private static string OldPath => ExePath + ".old";
    public static string NewPath => ExePath + ".new";

    /// <summary>Убираем .old от прошлого обновления — может держать процесс, ждём.</summary>
    public static void CleanupLeftovers()
    {
        for (int i = 0; i < 20; i++)
        {
            // Deleting a missing file counts as success; up to 20 tries of 250 ms give about 5 s
            // before leaving the file in place.
            try { if (System.IO.File.Exists(OldPath)) System.IO.File.Delete(OldPath); break; }
            catch { System.Threading.Thread.Sleep(250); }
        }
    }

    public static void SwapAndRestart()
    {
        string path = ExePath;
        if (System.IO.File.Exists(OldPath)) System.IO.File.Delete(OldPath);   // на прошлом шаге могли не успеть
        Updater.MakeExecutable(NewPath);                                        // exec требует x

        // Linux allows renaming a running image; it keeps running from the renamed inode while the
        // old name is freed.
        System.IO.File.Move(path, OldPath);                                     // освобождаем имя работающего образа
        try
        {
            System.IO.File.Move(NewPath, path);
            Installer.PrepareRuntime(path);
        }
        catch
        {
            // If the move succeeded but PrepareRuntime failed, the new file occupies the name and
            // must go before the old one can move back.
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);      // подменили — убираем чужое, иначе OldPath не вернётся
            System.IO.File.Move(OldPath, path);                                 // вернуть: дальше продолжает старая версия
            throw;
        }
        // Start happens only after a complete swap; on failure the exception reaches the caller
        // with the old version restored.
        Installer.StartInstalled();
    }

    private static string? AppImagePath
    {
        get
        {
            string p = System.Environment.GetEnvironmentVariable("APPIMAGE");
            return !string.IsNullOrEmpty(p) ? p : null;
        }
    }
}
