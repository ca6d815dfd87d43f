/*
 * Copies a fake game or Steam executable from the test stubs into a fresh folder under
 * TestEnv.Home and runs GameLauncher against it. The copied game writes a log, and the assertions
 * expect that log to hold the arguments and environment it received. Each test kills its processes
 * by name in finally so that no process outlives it.
 */
using System.Diagnostics;

namespace PriveRex.Tests;

// Spawns processes named valheim.x86_64 and steam, which another test could see.
[Collection("Site")]
public class GameLauncherTests
{
    /// <summary>
    /// The copy overwrites any earlier file and is made executable so that Spawn can start it.
    /// </summary>
    static string Copy(string name, string dir)
    {
        Directory.CreateDirectory(dir);
        var to = Path.Combine(dir, name);
        File.Copy(TestEnv.Stubs("steam", name), to, true);
        Updater.MakeExecutable(to);
        return to;
    }

    /// <summary>
    /// Polls up to 50 times, 100 ms apart (about 5 s). On timeout it returns whatever text exists,
    /// so a failing assertion shows the log instead of just timing out.
    /// </summary>
    static string WaitLog(string log, string needle)
    {
        for (int i = 0; i < 50; i++, Thread.Sleep(100))
            if (File.Exists(log) && File.ReadAllText(log).Contains(needle)) return File.ReadAllText(log);
        return File.Exists(log) ? File.ReadAllText(log) : "";
    }

    [Fact]
    public void LaunchStartsGameWithModsAndCloseGameEndsIt()
    {
        var gameDir = Path.Combine(TestEnv.Home, "game-" + Guid.NewGuid().ToString("N"));
        Copy(SteamLocator.GameExeName, gameDir);
        try
        {
            // Launch reads only the server address here; the URL is empty and there are no mods.
            var m = new Manifest("", "127.0.0.1:2456", new());
            GameLauncher.Launch(m, gameDir);
            // Waits until the doorstop entry shows up in the log, then checks the other entries
            // against that text.
            var log = WaitLog(Path.Combine(gameDir, "valheim.log"), "DOORSTOP_TARGET");
            var profile = Platform.ProfileDir();
            Assert.Contains("args: +connect 127.0.0.1:2456", log);
            Assert.Contains("SteamAppId=" + SteamLocator.ValheimAppId, log);
            Assert.Contains("LD_LIBRARY_PATH=" + Path.Combine(gameDir, "linux64"), log);
            Assert.Contains("LD_PRELOAD=" + Path.Combine(profile, "libdoorstop.so"), log);
            Assert.Contains("DOORSTOP_ENABLED=1", log);
            Assert.Contains("DOORSTOP_TARGET_ASSEMBLY=" + Path.Combine(profile, "BepInEx", "core", "BepInEx.Preloader.dll"), log);
            Assert.True(GameLauncher.IsGameRunning());
            // CloseGame waits up to 10 s for the kill to finish, so the check right after it can
            // expect no game process.
            GameLauncher.CloseGame();
            Assert.False(GameLauncher.IsGameRunning());
        }
        finally { Kill(SteamLocator.GameExeName); }
    }

    [Fact]
    public async Task EnsureSteamRunningStartsSteam()
    {
        var steam = Copy("steam", Path.Combine(TestEnv.Home, "steam-" + Guid.NewGuid().ToString("N")));
        try
        {
            // Without this precondition, EnsureSteamRunningAsync would return at once and the test
            // would prove nothing.
            Assert.False(SteamLocator.IsSteamRunning());
            // Polls every 500 ms, for up to 60 s, until the detached copy shows up as running.
            await GameLauncher.EnsureSteamRunningAsync(steam);
            Assert.True(SteamLocator.IsSteamRunning());
        }
        finally { Kill("steam"); }
    }

    static void Kill(string name)
    {
        // Cleanup ignores errors and waits at most 5 s for each process.
        foreach (var p in Process.GetProcessesByName(name))
            using (p) { try { p.Kill(); p.WaitForExit(5000); } catch { } }
    }
}
