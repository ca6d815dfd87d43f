/*
 * Exercises Updater against an HttpListener that answers on two prefixes. One is a random port
 * serving file bodies keyed by their SHA-256. The other is TestEnv.Base, where the manifest is
 * looked up under the key launcher/manifest.json. Serve registers a body and returns the
 * ManifestFile pointing at it, so each test builds its manifests from plain text. Setting _stalled
 * makes the server send one byte of that body and then hold the connection. Each test gets a fresh
 * temp root, which Dispose removes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace PriveRex.Tests;

/// <summary>Updater's plan and apply against a local HTTP server that serves files by hash.</summary>
[Collection("Site")]
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// Per-test root holding the game and profile folders.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("updater").FullName;
    /// <summary>
    /// Bodies by key: the lowercase hex SHA-256 for files, or a path such as
    /// launcher/manifest.json.
    /// </summary>
    private readonly Dictionary<string, byte[]> _served = new();
    private readonly HttpListener _http = new();
    private readonly string _base;
    /// <summary>
    /// Key of the body to stall; null serves everything normally.
    /// </summary>
    private string? _stalled;

    public UpdaterTests()
    {
        // The files by hash on a port of their own; the manifest on TestEnv.Port (the one Updater reads).
        int port = new Random().Next(30000, 60000);
        _base = $"http://127.0.0.1:{port}/";
        _http.Prefixes.Add(_base);
        // Also listens on TestEnv.Base because that is where Updater asks for the manifest.
        _http.Prefixes.Add(TestEnv.Base + "/");
        _http.Start();
        _ = Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                var ctx = await _http.GetContextAsync();
                // Drops the leading slash and the files/ segment, so /files/abc becomes abc and
                // /launcher/manifest.json stays launcher/manifest.json.
                var key = ctx.Request.Url!.AbsolutePath.TrimStart('/').Replace("files/", "");
                if (key == _stalled)
                {
                    // One byte of the promised body, then nothing: the connection stays open.
                    ctx.Response.ContentLength64 = _served[key].Length;
                    await ctx.Response.OutputStream.WriteAsync(_served[key].AsMemory(0, 1));
                    // Skips Close so the response is never finished and the client waits for the
                    // rest.
                    continue;
                }
                // Unknown keys get 404; each normal response is closed so the client sees the end
                // of the body.
                if (_served.TryGetValue(key, out var body)) await ctx.Response.OutputStream.WriteAsync(body);
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() { _http.Close(); Directory.Delete(_root, true); }

    private string Game => Path.Combine(_root, "game");
    private string Profile => Path.Combine(_root, "profile");

    private ManifestFile Serve(string path, string text, bool keep = false)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Lowercase hex, matching the key the server looks up and the manifest's sha256.
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        _served[sha] = bytes;
        return new ManifestFile(path, bytes.Length, sha, KeepExisting: keep);
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public async Task SyncsFilesByHashAndRemovesWhatLeftInsideProfileOnly()
    {
        var updater = new Updater(Game, Profile);
        var first = new Manifest(_base + "files/", "s", [Serve("profile/BepInEx/plugins/req.dll", "req"),
            Serve("profile/BepInEx/plugins/opt.dll", "opt"), Serve("profile/old.dll", "old"), Serve("game/gone.txt", "g"),
            Serve("game/BepInEx/config/own.cfg", "ours", keep: true)],
            [new("profile/BepInEx/plugins/req.dll", "Req", Required: true), new("profile/BepInEx/plugins/opt.dll", "Opt")]);
        // The player already has own.cfg, so its keep-existing entry must stay out of the plan.
        Write(Path.Combine(Game, "BepInEx/config/own.cfg"), "the player's own");

        var plan = await updater.Plan(first);
        // The player's keep-existing file is neither downloaded nor tracked.
        Assert.Equal(["profile/BepInEx/plugins/req.dll", "profile/BepInEx/plugins/opt.dll", "profile/old.dll", "game/gone.txt"],
            plan.Needed.Select(f => f.Path));
        // 10 bytes = req 3 + opt 3 + old 3 + g 1; own.cfg adds nothing.
        Assert.Equal(10, plan.DownloadBytes);
        await updater.Apply(plan);
        Assert.Equal("req", File.ReadAllText(Path.Combine(Profile, "BepInEx/plugins/req.dll")));
        // A switched-off optional mod is downloaded to its .disabled twin.
        Assert.Equal("opt", File.ReadAllText(Path.Combine(Profile, "BepInEx/plugins/opt.dll.disabled")));
        Assert.False(File.Exists(Path.Combine(Profile, "BepInEx/plugins/opt.dll")));
        Assert.Equal("the player's own", File.ReadAllText(Path.Combine(Game, "BepInEx/config/own.cfg")));
        Assert.True((await updater.Plan(first)).UpToDate);

        // Switching the mod on renames the twin; the next manifest drops two files.
        updater.SetModEnabled(first, "profile/BepInEx/plugins/opt.dll", true);
        Assert.True(File.Exists(Path.Combine(Profile, "BepInEx/plugins/opt.dll")));
        // Drops old.dll and gone.txt; only the profile file is deleted, and the game file is left
        // in place.
        var second = first with { Files = first.Files.Where(f => f.Path is not ("profile/old.dll" or "game/gone.txt")).ToList() };
        plan = await updater.Plan(second);
        Assert.Equal(["profile/old.dll"], plan.ToDelete);
        await updater.Apply(plan);
        Assert.False(File.Exists(Path.Combine(Profile, "old.dll")));
        Assert.True(File.Exists(Path.Combine(Game, "gone.txt")));
        Assert.True((await updater.Plan(second)).UpToDate);
    }

    [Fact]
    public async Task RefusesAWrongHashAnOversizedBodyAndAStalledOne()
    {
        var updater = new Updater(Game, Profile);
        var good = Serve("profile/a.dll", "aaaa");
        // Different bytes under the same hash, so the download must fail its integrity check.
        _served[good.Sha256] = Encoding.UTF8.GetBytes("bbbb");
        var m = new Manifest(_base + "files/", "s", [good]);
        var ex = await Assert.ThrowsAsync<Exception>(async () => await updater.Apply(await updater.Plan(m)));
        Assert.Contains("повреждён", ex.Message);
        // 100000 bytes against a declared size of 4 must be refused as too large.
        _served[good.Sha256] = Encoding.UTF8.GetBytes(new string('a', 100_000));
        ex = await Assert.ThrowsAsync<Exception>(async () => await updater.Apply(await updater.Plan(m)));
        Assert.Contains("больше ожидаемого", ex.Message);
        _served[good.Sha256] = Encoding.UTF8.GetBytes("aaaa");
        // The right body again, but stalled after its first byte.
        _stalled = good.Sha256;
        // A body that stops coming ends the download (shown as offline) well before a minute.
        var plan = await updater.Plan(m);
        // Apply must fail with TaskCanceledException before the 60-second WaitAsync runs out; no
        // file is left and the plan stays outstanding.
        Assert.IsType<TaskCanceledException>(
            await Record.ExceptionAsync(() => updater.Apply(plan).WaitAsync(TimeSpan.FromSeconds(60))));
        Assert.False(File.Exists(Path.Combine(Profile, "a.dll")));
        Assert.False((await updater.Plan(m)).UpToDate);
    }

    [Fact]
    public async Task FetchManifestRefusesAnUntrustedBaseAndAnEmptyBuild()
    {
        var updater = new Updater(Game, Profile);
        var file = "{\"path\": \"profile/a.dll\", \"size\": 1, \"sha256\": \"00\", \"keep_existing\": true}";
        // A base_url with the ftp scheme must be refused.
        _served["launcher/manifest.json"] = Encoding.UTF8.GetBytes($"{{\"base_url\": \"ftp://x/\", \"server\": \"s\", \"files\": [{file}]}}");
        Assert.Contains("небезопасный", (await Assert.ThrowsAsync<Exception>(() => updater.FetchManifest())).Message);
        _served["launcher/manifest.json"] = Encoding.UTF8.GetBytes(
            $"{{\"base_url\": \"{_base}\", \"server\": \"s\", \"files\": [{file.Replace("}", ", \"os\": \"windows\"}")}]}}");
        Assert.Contains("пустая сборка", (await Assert.ThrowsAsync<Exception>(() => updater.FetchManifest())).Message);
        _served["launcher/manifest.json"] = Encoding.UTF8.GetBytes(
            $"{{\"base_url\": \"{_base}\", \"server\": \"s\", \"files\": [{file}, {file.Replace("a.dll", "worlds/w.fwl")}]}}");
        var m = await updater.FetchManifest();
        // Snake-case names are read, and save paths never reach the plan.
        Assert.True(Assert.Single(m.Files).KeepExisting);
    }
}
