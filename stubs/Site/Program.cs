// Stands in for the launcher's web site, which can't be reached here: the mods manifest and its
// files, the game server's status, the launcher's Linux release, the news with its images, and
// feedback. Every answer is computed from the data folder at each request, so a tester changes
// the site by editing that folder. Listens on 127.0.0.1 only.
//   dotnet run --project stubs/Site -- <data folder> <port>
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var data = Path.GetFullPath(args[0]);
var self = $"http://127.0.0.1:{int.Parse(args[1])}";
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var feedbackLock = new object();
var http = new HttpListener();
http.Prefixes.Add(self + "/");
http.Start();
Console.WriteLine($"site stand-in listening on {self}/, data {data}");
while (true)
{
    var ctx = await http.GetContextAsync();
    _ = Task.Run(async () =>
    {
        try { await Answer(ctx.Request, ctx.Response); }
        catch (Exception e) { Console.Error.WriteLine(e.Message); try { ctx.Response.StatusCode = 500; } catch { } }
        finally { try { ctx.Response.Close(); } catch { } }
    });
}

async Task Answer(HttpListenerRequest req, HttpListenerResponse res)
{
    string p = req.Url!.AbsolutePath;
    // Only the last segment names a file, so no request reaches outside its folder.
    string name = Path.GetFileName(Uri.UnescapeDataString(p));
    if (req.HttpMethod == "POST" && p == "/stats/api/feedback")
    {
        string body = await new StreamReader(req.InputStream, Encoding.UTF8).ReadToEndAsync();
        JsonNode? node = null;
        try { node = JsonNode.Parse(body); } catch (JsonException) { }
        if (node is JsonObject o && o["text"] is JsonValue t && t.TryGetValue(out string? text) && text != "")
        {
            lock (feedbackLock)
                File.AppendAllText(Path.Combine(data, "feedback.jsonl"), node.ToJsonString(json) + "\n");
            await Send(res, new JsonObject { ["ok"] = true });
        }
        else res.StatusCode = 400;
    }
    else if (p == "/launcher/manifest.json")
    {
        var site = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "site.json")))!;
        var files = new JsonArray();
        foreach (var (rel, full) in Files())
        {
            var f = new JsonObject { ["path"] = rel, ["size"] = new FileInfo(full).Length, ["sha256"] = Sha(full) };
            // The flags site.json gives for this path: os, mutable, keep_existing, executable.
            if (site["flags"]?[rel] is JsonObject flags)
                foreach (var (k, v) in flags) f[k] = v?.DeepClone();
            files.Add(f);
        }
        await Send(res, new JsonObject
        {
            ["base_url"] = self + "/files/",
            ["server"] = site["server"]?.DeepClone(),
            ["mods"] = site["mods"]?.DeepClone(),
            ["files"] = files,
        });
    }
    else if (p.StartsWith("/files/"))
        await SendFile(res, Files().Select(f => f.Full).FirstOrDefault(f => Sha(f) == name));
    else if (p == "/api/status")
        await SendFile(res, Path.Combine(data, "status.json"), 503);
    else if (p == "/launcher/linux.json")
    {
        var newest = In("release", "*.AppImage").MaxBy(f => f.LastWriteTimeUtc);
        if (newest is null) res.StatusCode = 404;
        else await Send(res, new JsonObject
        {
            ["sha256"] = Sha(newest.FullName),
            ["size"] = newest.Length,
            ["url"] = self + "/release/" + Uri.EscapeDataString(newest.Name),
        });
    }
    else if (p.StartsWith("/release/"))
        await SendFile(res, Path.Combine(data, "release", name));
    else if (p == "/stats/api/news")
    {
        var list = new JsonArray();
        foreach (var f in In("news", "*.json").OrderBy(f => f.Name, StringComparer.Ordinal))
        {
            var post = JsonNode.Parse(File.ReadAllText(f.FullName))!;
            list.Add(new JsonObject
            {
                ["id"] = Path.GetFileNameWithoutExtension(f.Name),
                ["ts"] = post["ts"]?.DeepClone(),
                ["summary"] = post["summary"]?.DeepClone(),
                ["full"] = post["full"]?.DeepClone(),
            });
        }
        await Send(res, list);
    }
    else if (p.StartsWith("/stats/api/news/"))
    {
        var file = Path.Combine(data, "news", name + ".json");
        if (!File.Exists(file)) res.StatusCode = 404;
        else await Send(res, new JsonObject { ["blocks"] = JsonNode.Parse(File.ReadAllText(file))!["blocks"]?.DeepClone() });
    }
    else if (p.StartsWith("/stats/news-img/"))
        await SendFile(res, Path.Combine(data, "news-img", name));
    else res.StatusCode = 404;
}

// Every file under files/game and files/profile, as its manifest path and its place on disk.
IEnumerable<(string Rel, string Full)> Files() =>
    new[] { "game", "profile" }.SelectMany(root =>
    {
        var dir = Path.Combine(data, "files", root);
        return Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
                .Select(f => (root + "/" + Path.GetRelativePath(dir, f).Replace('\\', '/'), f))
            : [];
    });

FileInfo[] In(string sub, string pattern) =>
    Directory.Exists(Path.Combine(data, sub)) ? new DirectoryInfo(Path.Combine(data, sub)).GetFiles(pattern) : [];

string Sha(string file)
{
    using var fs = File.OpenRead(file);
    return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
}

async Task Send(HttpListenerResponse res, JsonNode node)
{
    var bytes = Encoding.UTF8.GetBytes(node.ToJsonString(json));
    res.ContentType = "application/json; charset=utf-8";
    res.ContentLength64 = bytes.Length;
    await res.OutputStream.WriteAsync(bytes);
}

async Task SendFile(HttpListenerResponse res, string? file, int missing = 404)
{
    if (file is null || !File.Exists(file)) { res.StatusCode = missing; return; }
    await using var fs = File.OpenRead(file);
    res.ContentType = file.EndsWith(".json") ? "application/json; charset=utf-8"
        : file.EndsWith(".png") ? "image/png" : "application/octet-stream";
    res.ContentLength64 = fs.Length;
    await fs.CopyToAsync(res.OutputStream);
}
