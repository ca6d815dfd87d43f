/*
 * Each test builds small inputs in memory and checks the result of one static helper, so the tests
 * share no state. The exception is the Valheim lookup, which writes a Steam tree under
 * TestEnv.Home and removes it in a finally block.
 */
namespace PriveRex.Tests;

/// <summary>The rules the jobs rest on: the manifest's platform split and mod rules, the save
/// guard, the endpoint settings, trusted addresses, plurals, news links and finding Valheim.</summary>
public class CoreTests
{
    /// <summary>
    /// Only the path and the os differ between calls; the size and hash arguments are the same
    /// fixed values throughout.
    /// </summary>
    private static ManifestFile F(string path, string? os = null) => new(path, 1, "00", os);

    [Fact]
    public void ManifestSplitsByPlatformAndKeepsRequiredModsOn()
    {
        // Four files: no os, a mixed-case "Linux", "windows" and an empty os. The expected list
        // shows that the tests, run on Linux, count the first, second and fourth as this OS. Mod
        // h.dll is required but has no file at all.
        var m = new Manifest("https://x/", "s", [F("profile/a.dll"), F("profile/b.dll", "Linux"),
                F("profile/w.dll", "windows"), F("game/x", "")],
            [new("profile/a.dll", "A", Required: true), new("profile/b.dll", "B"),
             new("profile/w.dll", "W"), new("profile/h.dll", "H", Required: true, Hidden: true)]);
        Assert.Equal(["profile/a.dll", "profile/b.dll", "game/x"], m.FilesForThisOs.Select(f => f.Path));
        // A mod with no file for this OS is not shown, whatever its flags.
        Assert.Equal(["A", "B"], m.ModsForThisOs.Select(x => x.Name));
        // A required mod cannot be disabled, an optional one can, and a path the manifest does not
        // know is refused too.
        Assert.False(m.CanDisable("profile/a.dll"));
        Assert.True(m.CanDisable("profile/b.dll"));
        Assert.False(m.CanDisable("profile/unknown.dll"));
        // Mods[3] is both Required and Hidden and is not listed, while Hidden alone still lists
        // the mod.
        Assert.False(m.Mods![3].IsListed);
        Assert.True(new ModInfo("p", "n", Hidden: true).IsListed);
    }

    [Fact]
    public void SavePathsAreGuardedAtAnyDepth()
    {
        // Save folders match at any depth, with backslashes and in any case, and a .FCH.bak backup
        // still counts as a save.
        Assert.True(Safety.IsSavePath("game/x/Worlds/a.txt"));
        Assert.True(Safety.IsSavePath(@"profile\characters_local\c"));
        Assert.True(Safety.IsSavePath("game/hero.FCH.bak"));
        // The segment "worlds.txt" only starts with a save folder's name, so it does not match.
        Assert.False(Safety.IsSavePath("game/worlds.txt/readme"));
        Assert.False(Safety.IsSavePath(""));
        // A release build downloads game/ files; only saves are blocked.
        Assert.False(Safety.Blocked("game/valheim_Data/a.dll"));
        Assert.True(Safety.Blocked("game/worlds/w.fwl"));
    }

    [Fact]
    public void EndpointsFollowTheEnvironment()
    {
        // These values assume a test environment where SiteBase points at TestEnv.Base and both
        // HTTP flags are on, while Site keeps its public address.
        Assert.False(Endpoints.IsDebug);
        Assert.Equal("https://landeto.com", Endpoints.Site);
        Assert.Equal(TestEnv.Base, Endpoints.SiteBase);
        Assert.Equal(TestEnv.Base + "/launcher/manifest.json", Endpoints.Manifest);
        Assert.Equal(TestEnv.Base + "/api/status", Endpoints.Status);
        Assert.Equal(TestEnv.Base + "/launcher/linux.json", Endpoints.Release);
        Assert.True(Endpoints.AllowHttpManifest && Endpoints.AllowHttpRelease);
    }

    [Fact]
    public void OnlyAbsoluteHttpsIsTrustedUnlessHttpIsAllowed()
    {
        Assert.True(Net.IsTrustedUrl("https://a.b/f/", false));
        Assert.False(Net.IsTrustedUrl("http://a.b/f/", false));
        Assert.True(Net.IsTrustedUrl("http://a.b/f/", true));
        Assert.False(Net.IsTrustedUrl("ftp://a.b/f/", true));
        // A relative URL is refused even when HTTP is allowed, because only absolute http or https
        // addresses pass.
        Assert.False(Net.IsTrustedUrl("/files/", true));
    }

    /// <summary>
    /// Russian plural forms: a final 1 takes the singular and a final 2–4 takes the few form.
    /// Numbers ending in 11–14 (11, 12, 112) and 0 take the many form.
    /// </summary>
    [Theory]
    [InlineData(1, "1 мод"), InlineData(21, "21 мод"), InlineData(2, "2 мода"), InlineData(23, "23 мода")]
    [InlineData(5, "5 модов"), InlineData(11, "11 модов"), InlineData(12, "12 модов"), InlineData(112, "112 модов"), InlineData(0, "0 модов")]
    public void ModsCountPicksTheRussianPlural(int n, string text) => Assert.Equal(text, L.ModsCount(n));

    [Fact]
    public void NewsLinksSplitsPlainTextAndLinks()
    {
        // A link ends before the closing parenthesis. Link parts carry their URL as the second
        // element, and plain text carries null.
        Assert.Equal([("см. ", null), ("https://a.b/c?d=1", "https://a.b/c?d=1"), ("). Ещё", null)],
            NewsLinks.Split("см. https://a.b/c?d=1). Ещё"));
        Assert.Equal([("без ссылок", null)], NewsLinks.Split("без ссылок"));
        Assert.Empty(NewsLinks.Split(""));
    }

    [Fact]
    public void FindValheimLooksInEveryLibraryForTheExecutable()
    {
        // The main Steam folder holds an empty Valheim directory without the executable. The real
        // one sits in a second library that only libraryfolders.vdf names, so FindValheim has to
        // read that file to find it.
        string steam = Path.Combine(TestEnv.Home, ".local", "share", "Steam"), lib = Path.Combine(TestEnv.Home, "library2");
        string mainGame = Path.Combine(steam, "steamapps", "common", "Valheim"), game = Path.Combine(lib, "steamapps", "common", "Valheim");
        try
        {
            Directory.CreateDirectory(mainGame);
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(game, SteamLocator.GameExeName), "");
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), $$"""
                "libraryfolders"
                {
                    "0" { "path" "{{steam}}" }
                    "1" { "path" "{{lib}}" }
                }
                """);
            Assert.False(SteamLocator.IsValheimDir(mainGame));
            Assert.Equal(game, SteamLocator.FindValheim());
        }
        // The window tests that follow must still see a home without Steam.
        finally
        {
            Directory.Delete(steam, true);
            Directory.Delete(lib, true);
        }
    }
}
