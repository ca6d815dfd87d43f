// TEMPORARY compile gap: replaced by src/GameLauncher.cs (issue 7). Delete this file then.
namespace PriveRex;

public static class GameLauncher
{
    public static bool IsGameRunning() => false;
    public static void CloseGame() { }
    public static Task EnsureSteamRunningAsync(string steam) => throw new NotImplementedException();
    public static void Launch(Manifest m, string gameDir) => throw new NotImplementedException();
}
