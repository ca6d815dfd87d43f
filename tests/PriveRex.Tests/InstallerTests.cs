/*
 * Packs tiny AppImages with make-appimage.sh and installs them through Installer. Before Install,
 * APPIMAGE points at the downloaded build; afterwards it points at the installed file, as it would
 * for the running launcher. Each packed script appends "$* $APPIMAGE" to ran.log, and the tests
 * wait for those lines to see which copy ran and with what arguments. APPIMAGE is cleared in
 * finally.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace PriveRex.Tests;

/// <summary>Installer through stand-in AppImages whose launcher logs "$@ $APPIMAGE"; sets APPIMAGE.</summary>
[Collection("Site")]
public class InstallerTests
{
    static readonly string Work = Path.Combine(TestEnv.Home, "installer");
    static readonly string Log = Path.Combine(Work, "ran.log");
    static string Runtime => Path.Combine(Platform.AppDir(), "runtime");
    static string Desktop => Path.Combine(TestEnv.Home, ".local", "share", "applications", "vala-launcher.desktop");

    // Packs a folder holding only a `PriveRex` script with stubs/appimage/make-appimage.sh.
    static string MakeAppImage(string output, string tag)
    {
        string pub = Path.Combine(Work, "pub-" + tag);
        Directory.CreateDirectory(pub);
        // The tag in the script's comment line makes each build's bytes differ. That gives v1 and
        // v2 different hashes and so different runtime folders.
        File.WriteAllText(Path.Combine(pub, "PriveRex"), $"#!/bin/sh\n# {tag}\necho \"$* $APPIMAGE\" >> '{Log}'\n");
        Updater.MakeExecutable(Path.Combine(pub, "PriveRex"));
        using var p = Process.Start("sh", [TestEnv.Stubs("appimage", "make-appimage.sh"), pub, output]);
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    /// <summary>
    /// Same naming as Installer: the first 16 lowercase hex digits of the SHA-256 of the whole
    /// file.
    /// </summary>
    static string RuntimeOf(string file) =>
        Path.Combine(Runtime, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)))[..16]);

    static void WaitLine(string line)
    {
        // Waits up to about 5 s. The assertion after it then fails with the log's lines in view.
        for (int i = 0; i < 50 && !(File.Exists(Log) && File.ReadAllLines(Log).Contains(line)); i++) Thread.Sleep(100);
        Assert.Contains(line, File.ReadAllLines(Log));
    }

    static void Install()
    {
        Directory.CreateDirectory(Work);
        File.Delete(Log);
        Environment.SetEnvironmentVariable("APPIMAGE", MakeAppImage(Path.Combine(Work, "download.AppImage"), "v1"));
        Installer.Install([1, 2, 3]);
        // From here on the test host looks like the installed AppImage, which the bootstrap check
        // below relies on.
        Environment.SetEnvironmentVariable("APPIMAGE", Installer.InstalledAppImage);
    }

    [Fact]
    public void InstallsHandsOverAndRemovesAll()
    {
        try
        {
            // A copy that was never installed removes its cache where no menu or icon folder exists.
            foreach (var d in new[] { Path.GetDirectoryName(Desktop)!, Path.Combine(TestEnv.Home, ".local", "share", "icons") })
                if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(Platform.CacheDir());
            // Uninstall must not throw when the menu and icon folders are missing, and it must
            // still remove the cache.
            Installer.Uninstall(false);
            Assert.False(Directory.Exists(Platform.CacheDir()));

            // APPIMAGE is not set yet, so Install refuses. Its message mentions AppImage, and
            // nothing gets installed.
            var ex = Assert.ThrowsAny<Exception>(() => Installer.Install([1]));
            Assert.Contains("AppImage", ex.Message);
            Assert.False(Installer.IsInstalled);

            Install();
            Assert.True(Installer.IsInstalled);
            Assert.True(File.Exists(Path.Combine(RuntimeOf(Installer.InstalledAppImage), "AppRun")));
            Assert.Contains($"Exec=\"{Installer.InstalledAppImage}\"", File.ReadAllText(Desktop));
            // The test host runs outside runtime/: as the installed AppImage that is the bootstrap.
            Assert.True(Installer.RunningFromInstalled && Installer.RunningFromBootstrap);

            // No .old file exists, so no arguments are passed. "$* $APPIMAGE" then logs a space
            // followed by the installed path.
            Installer.StartInstalled();
            WaitLine(" " + Installer.InstalledAppImage);

            Directory.CreateDirectory(Platform.CacheDir());
            Installer.Uninstall(false);
            Assert.False(Directory.Exists(Platform.AppDir()));
            Assert.False(Directory.Exists(Platform.CacheDir()));
            Assert.False(File.Exists(Desktop));
            Assert.False(Installer.IsInstalled);
        }
        finally
        {
            Environment.SetEnvironmentVariable("APPIMAGE", null);
        }
    }

    [Fact]
    public void SwapRestartsWithAfterUpdateAndDropsStaleRuntime()
    {
        try
        {
            Install();
            string installed = Installer.InstalledAppImage, first = RuntimeOf(installed);
            byte[] v1 = File.ReadAllBytes(installed);

            // A new build that fails to unpack: the swap throws and the old AppImage stays.
            File.WriteAllText(SelfUpdate.NewPath, "#!/bin/sh\nexit 1\n");
            // A failed unpack leaves the runtime folder holding only the first build's directory,
            // since the temporary folder is deleted in finally.
            Assert.ThrowsAny<Exception>(SelfUpdate.SwapAndRestart);
            Assert.Equal(v1, File.ReadAllBytes(installed));
            Assert.Equal([first], Directory.GetDirectories(Runtime));

            MakeAppImage(SelfUpdate.NewPath, "v2");
            SelfUpdate.SwapAndRestart();
            string second = RuntimeOf(installed);
            Assert.NotEqual(first, second);
            // The restarted copy is expected to log AfterUpdateArg before the installed path.
            WaitLine($"{SelfUpdate.AfterUpdateArg} {installed}");

            // The test host runs outside runtime/, so it owns no runtime folder. Only the current
            // build's folder survives.
            Installer.CleanupStaleRuntime();
            Assert.Equal([second], Directory.GetDirectories(Runtime));
        }
        finally
        {
            Environment.SetEnvironmentVariable("APPIMAGE", null);
            // Uninstalling in finally leaves the next test with nothing installed.
            Installer.Uninstall(false);
        }
    }
}
