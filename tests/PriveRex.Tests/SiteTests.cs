/*
 * Runs the stubs/Site server as a separate dotnet process on TestEnv.Port, with a fresh copy of
 * its data folder, and exercises the launcher's real clients against it. One test walks Updater
 * through manifest, plan, apply and a second plan. It then fetches a release, the server status
 * and a news post. The other test drives MainWindow's feedback flow through to the feedback.jsonl
 * the server writes. StartSite waits for the server's first output line before any request, and
 * Stop kills the process and removes the temp folder.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using PriveRex.Linux;
using Page = PriveRex.Linux.Page;

namespace PriveRex.Tests;

/// <summary>The check and feedback jobs as MainWindow joins them, against the site stand-in (stubs/Site).</summary>
[Collection("Site")]
public class SiteTests
{
    [Fact]
    public async Task CheckJobAgainstSiteStandIn()
    {
        var (site, tmp, data) = await StartSite();
        try
        {
            // Manifest, plan, download, and the plan again.
            string game = Path.Combine(tmp, "game"), profile = Path.Combine(tmp, "profile");
            var updater = new Updater(game, profile);
            var m = await updater.FetchManifest();
            Assert.Equal("127.0.0.1:2456", m.Server);
            var plan = await updater.Plan(m);
            // On an empty install every sample file is needed, so the plan's count must equal the
            // number of files in data/files.
            Assert.Equal(Directory.GetFiles(Path.Combine(data, "files"), "*", SearchOption.AllDirectories).Length, plan.Needed.Count);
            await updater.Apply(plan);
            // After Apply a second Plan must find nothing left to do.
            Assert.True((await updater.Plan(m)).UpToDate);
            foreach (var f in m.Files)
            {
                // An optional mod not switched on lands as its .disabled twin.
                var local = Path.Combine(f.Path.StartsWith("game/") ? game : profile, f.Path[(f.Path.IndexOf('/') + 1)..]);
                Assert.Equal(File.ReadAllBytes(Path.Combine(data, "files", f.Path)),
                    File.ReadAllBytes(local + (m.CanDisable(f.Path) ? Updater.DisabledSuffix : "")));
            }
            // The first optional mod is off by default, so it must not exist under its plain name.
            Assert.False(File.Exists(Path.Combine(profile, m.Mods!.First(x => !x.Required).Path["profile/".Length..])));

            // A release dropped into release/ is what self-update finds and downloads.
            Directory.CreateDirectory(Path.Combine(data, "release"));
            File.WriteAllText(Path.Combine(data, "release", "PriveRex-9.9.AppImage"), "new launcher");
            var release = await ReleaseClient.FetchAsync();
            Assert.NotNull(release);
            var got = Path.Combine(tmp, "new.AppImage");
            // The downloaded body is compared with the text written into release/.
            await updater.DownloadRelease(release, got, null);
            Assert.Equal("new launcher", File.ReadAllText(got));

            var status = await ServerStatusClient.FetchAsync();
            Assert.Equal(ServerState.Online, status.State);
            // State and player count come from the sample data copied into data.
            Assert.Equal(3, status.Players);

            var post = await NewsClient.FetchAsync();
            Assert.NotNull(post);
            // Block types and order must match the sample post, and the last block's image bytes
            // must equal banner.png.
            Assert.Equal(new[] { "h", "p", "ul", "hr", "img" }, post.Blocks.Select(b => b.Type));
            Assert.Equal(File.ReadAllBytes(Path.Combine(data, "news-img", "banner.png")), post.Blocks[^1].Image);

        }
        finally { Stop(site, tmp); }
    }

    [AvaloniaFact]
    public async Task FeedbackAfterPlayReachesTheSite()
    {
        var (site, tmp, data) = await StartSite();
        var w = new MainWindow(false);
        w.Show();
        try
        {
            var settings = typeof(MainWindow).GetField("_settings", BindingFlags.NonPublic | BindingFlags.Instance)!;
            void Call(string method, object arg) => TestEnv.Call(w, method, arg);
            async Task Send(string text, Func<bool> done)
            {
                w.FbInput.Text = text;
                // Taps closer together than the double-tap time make a double tap.
                await Task.Delay(600);
                TestEnv.Tap(w, w.FbSend);
                // Polls up to 200 times at 50 ms (about ten seconds), running queued UI jobs each
                // time, until done holds.
                for (int i = 0; i < 200 && !done(); i++) { await Task.Delay(50); Dispatcher.UIThread.RunJobs(); }
            }
            string feedback = Path.Combine(data, "feedback.jsonl");
            // Starts with 40 banked minutes; the 45 checked later is 40 plus the 2 and 3 minutes
            // passed below.
            settings.SetValue(w, new Settings(null, 0, true, 40));
            Call("SetState", UiState.Play);

            // Under 3 minutes of play only banks the minutes; 3 minutes asks, once.
            Call("MaybeAskFeedback", TimeSpan.FromMinutes(2));
            Assert.False(w.FeedbackPage.IsVisible);
            Call("MaybeAskFeedback", TimeSpan.FromMinutes(3));
            Assert.True(w.FeedbackPage.IsVisible);
            // Asking clears FeedbackPending at once, which is why the later three-minute call
            // after returning to Main shows nothing.
            Assert.False(((Settings)settings.GetValue(w)!).FeedbackPending);

            // Whitespace only is refused before sending: fbEmpty shows and the server writes no
            // file.
            await Send("  ", () => true);
            Assert.Equal(L.T("fbEmpty"), w.FbError.Text);
            Assert.False(File.Exists(feedback));

            await Send("Отличный сервер", () => w.ThanksPage.IsVisible);
            Assert.True(w.ThanksPage.IsVisible);
            var line = JsonDocument.Parse(File.ReadAllLines(feedback).Single()).RootElement;
            Assert.Equal("Отличный сервер", line.GetProperty("text").GetString());
            // The first ask must be sent with type "first".
            Assert.Equal("first", line.GetProperty("type").GetString());
            Assert.Equal(45, line.GetProperty("playMin").GetInt32());

            Call("SetPage", Page.Main);
            Call("MaybeAskFeedback", TimeSpan.FromMinutes(3));
            Assert.False(w.FeedbackPage.IsVisible);

            // With no site listening the send fails and says so.
            Stop(site, tmp);
            // ShowFeedback is called directly because MaybeAskFeedback no longer asks.
            Call("ShowFeedback", FbMode.First);
            await Send("Ещё отзыв", () => w.FbError.Text == L.T("fbFailed"));
            Assert.Equal(L.T("fbFailed"), w.FbError.Text);
        }
        finally
        {
            w.Close();
            // Stop runs again here; it returns at once if the process has already exited.
            Stop(site, tmp);
        }
    }

    /// <summary>Starts the stand-in on a copy of its sample data; it prints its one line once it listens.</summary>
    private static async Task<(Process Site, string Tmp, string Data)> StartSite()
    {
        // Takes the newest Site.dll found under the build output, whichever configuration folder
        // it is in.
        var dll = new DirectoryInfo(TestEnv.Stubs("Site", "bin"))
            .GetFiles("Site.dll", SearchOption.AllDirectories).MaxBy(f => f.LastWriteTimeUtc)!.FullName;
        var tmp = Directory.CreateTempSubdirectory("site-test-").FullName;
        var data = Path.Combine(tmp, "data");
        Copy(TestEnv.Stubs("Site", "data"), data);
        // Passes the dll, the data folder and the port; stdout is redirected so its first line can
        // be read.
        var site = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, data, TestEnv.Port.ToString() }, RedirectStandardOutput = true })!;
        // Fails after 30 seconds with no line; a null line means the process ended before
        // printing.
        Assert.NotNull(await site.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)));
        return (site, tmp, data);
    }

    private static void Stop(Process site, string tmp)
    {
        if (site.HasExited) return;
        site.Kill();
        site.WaitForExit();
        Directory.Delete(tmp, true);
    }

    private static void Copy(string from, string to)
    {
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Keeps each file's relative layout, creating folders as needed.
            var dest = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest);
        }
    }
}
