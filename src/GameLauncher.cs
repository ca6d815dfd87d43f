using System.Diagnostics;

namespace PriveRex;

/// <summary>Запуск Steam и Valheim с модами, проверка и закрытие игры.</summary>
public static class GameLauncher
{
    public static bool IsGameRunning() => SteamLocator.IsRunning(SteamLocator.GameExeName);

    /// <summary>Завершаем все процессы игры и ждём их — до 10 секунд на все вместе.</summary>
    public static void CloseGame()
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        foreach (var p in Process.GetProcessesByName(SteamLocator.GameExeName))
            using (p)
            {
                // A process that exits between listing and Kill throws; it is gone, which is the goal.
                try
                {
                    p.Kill();
                    var left = deadline - DateTime.UtcNow;
                    p.WaitForExit(left > TimeSpan.Zero ? left : TimeSpan.Zero);
                }
                catch (InvalidOperationException) { }
            }
    }

    /// <summary>Steam не запущен — запускаем и ждём до 60 секунд.</summary>
    public static async Task EnsureSteamRunningAsync(string steam)
    {
        if (SteamLocator.IsSteamRunning()) return;
        if (steam == SteamLocator.FlatpakSteam)
            Spawn.Detached("flatpak", "run", "com.valvesoftware.Steam");
        else
            Spawn.Detached(steam);
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!SteamLocator.IsSteamRunning())
        {
            if (DateTime.UtcNow > deadline) throw new Exception(L.T("steamNotStarted"));
            await Task.Delay(500);
        }
    }

    /// <summary>
    /// Valheim напрямую, с SteamAppId (игра подключается к запущенному Steam, а не перезапускается
    /// через него) и доорстопом BepInEx, который грузит моды из профиля лаунчера.
    /// </summary>
    public static void Launch(Manifest m, string gameDir)
    {
        var args = new List<string> { "+connect", m.Server };
        // Debug play keeps its saves apart from the player's own.
        if (Endpoints.IsDebug) args.AddRange(new[] { "-savedir", Safety.DebugSaveDir(Platform.AppDir()) });
        string profile = Platform.ProfileDir();
        var env = new Dictionary<string, string>
        {
            ["SteamAppId"] = SteamLocator.ValheimAppId,
            ["LD_LIBRARY_PATH"] = Path.Combine(gameDir, "linux64"),
            ["DOORSTOP_ENABLED"] = "1",
            ["DOORSTOP_TARGET_ASSEMBLY"] = Path.Combine(profile, "BepInEx", "core", "BepInEx.Preloader.dll"),
            ["LD_PRELOAD"] = Path.Combine(profile, "libdoorstop.so"),
        };
        Spawn.Detached(Path.Combine(gameDir, SteamLocator.GameExeName), args.ToArray(), env, gameDir);
    }
}
