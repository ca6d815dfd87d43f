// TEMPORARY compile gap: replaced by src/Installer.cs (issue 6). Delete this file then.
namespace PriveRex;

public static class Installer
{
    public static string InstalledAppImage => throw new NotImplementedException();
    public static bool IsInstalled => false;
    public static bool RunningFromInstalled => false;
    public static bool RunningFromBootstrap => false;
    public static void PrepareRuntime(string appImage) => throw new NotImplementedException();
    public static void StartInstalled() => throw new NotImplementedException();
    public static void CleanupStaleRuntime() { }
    public static void CleanupLegacyAppImage() { }
    public static void RefreshDesktopEntry(byte[] icon) { }
    public static void Install(byte[] icon) => throw new NotImplementedException();
    public static void Uninstall(bool fromLauncher) => throw new NotImplementedException();
}
