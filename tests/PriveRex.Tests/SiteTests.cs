using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace PriveRex.Tests;

/// <summary>The check job as MainWindow joins it, against the site stand-in (stubs/Site).</summary>
[Collection("Site")]
public class SiteTests
{
    [Fact]
    public async Task CheckJobAgainstSiteStandIn()
    {
        var dll = new DirectoryInfo(TestEnv.Stubs("Site", "bin"))
            .GetFiles("Site.dll", SearchOption.AllDirectories).MaxBy(f => f.LastWriteTimeUtc)!.FullName;
        var tmp = Directory.CreateTempSubdirectory("site-test-").FullName;
        var data = Path.Combine(tmp, "data");
        Copy(TestEnv.Stubs("Site", "data"), data);
        var site = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, data, TestEnv.Port.ToString() }, RedirectStandardOutput = true })!;
        try
        {
            // It prints its one line once it listens.
            Assert.NotNull(await site.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)));

            // Manifest, plan, download, and the plan again.
            string game = Path.Combine(tmp, "game"), profile = Path.Combine(tmp, "profile");
            var updater = new Updater(game, profile);
            var m = await updater.FetchManifest();
            Assert.Equal("127.0.0.1:2456", m.Server);
            var plan = await updater.Plan(m);
            Assert.Equal(Directory.GetFiles(Path.Combine(data, "files"), "*", SearchOption.AllDirectories).Length, plan.Needed.Count);
            await updater.Apply(plan);
            Assert.True((await updater.Plan(m)).UpToDate);
            foreach (var f in m.Files)
            {
                // An optional mod not switched on lands as its .disabled twin.
                var local = Path.Combine(f.Path.StartsWith("game/") ? game : profile, f.Path[(f.Path.IndexOf('/') + 1)..]);
                Assert.Equal(File.ReadAllBytes(Path.Combine(data, "files", f.Path)),
                    File.ReadAllBytes(local + (m.CanDisable(f.Path) ? Updater.DisabledSuffix : "")));
            }
            Assert.False(File.Exists(Path.Combine(profile, m.Mods!.First(x => !x.Required).Path["profile/".Length..])));

            // A release dropped into release/ is what self-update finds and downloads.
            Directory.CreateDirectory(Path.Combine(data, "release"));
            File.WriteAllText(Path.Combine(data, "release", "PriveRex-9.9.AppImage"), "new launcher");
            var release = await ReleaseClient.FetchAsync();
            Assert.NotNull(release);
            var got = Path.Combine(tmp, "new.AppImage");
            await updater.DownloadRelease(release, got, null);
            Assert.Equal("new launcher", File.ReadAllText(got));

            var status = await ServerStatusClient.FetchAsync();
            Assert.Equal(ServerState.Online, status.State);
            Assert.Equal(3, status.Players);

            var post = await NewsClient.FetchAsync();
            Assert.NotNull(post);
            Assert.Equal(new[] { "h", "p", "ul", "hr", "img" }, post.Blocks.Select(b => b.Type));
            Assert.Equal(File.ReadAllBytes(Path.Combine(data, "news-img", "banner.png")), post.Blocks[^1].Image);

            // Feedback as SendFeedbackAsync posts it.
            string body = JsonSerializer.Serialize(new { text = "Отличный сервер", type = "first", os = "linux", playMin = 42 });
            using var resp = await Net.Http.PostAsync(Endpoints.SiteBase + "/stats/api/feedback",
                new StringContent(body, Encoding.UTF8, "application/json"));
            Assert.True(resp.IsSuccessStatusCode);
            var line = JsonDocument.Parse(File.ReadAllLines(Path.Combine(data, "feedback.jsonl")).Single()).RootElement;
            Assert.Equal("Отличный сервер", line.GetProperty("text").GetString());
            Assert.Equal(42, line.GetProperty("playMin").GetInt32());
        }
        finally
        {
            site.Kill();
            site.WaitForExit();
            site.Dispose();
            Directory.Delete(tmp, true);
        }
    }

    private static void Copy(string from, string to)
    {
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest);
        }
    }
}
