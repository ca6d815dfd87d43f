/*
 * Fetches the site's public news and measures latency to the site. FetchAsync reads the news list
 * and picks the newest entry. Only when that entry is flagged full does it fetch the entry's
 * blocks, which ParseBlockAsync turns into NewsBlock values, downloading images along the way. A
 * post left without usable blocks becomes one paragraph holding its summary. Split cuts text into
 * plain and link pieces, and PingClient reports a round trip in milliseconds or null.
 */
using System;
using System.Linq;

namespace PriveRex;

public record NewsPost(long Ts, string Summary, System.Collections.Generic.List<NewsBlock> Blocks);

/// <summary>Делит текст на обычные куски и ссылки http/https.</summary>
public static class NewsLinks
{
    /// <summary>
    /// Matches stop at whitespace, angle brackets and quotes, so a link ends where surrounding
    /// markup or quoting begins.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex UrlRe =
        new(@"https?://[^\s<>""']+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Куски (текст, адрес); адрес null — обычный текст.</summary>
    public static System.Collections.Generic.List<(string Text, string? Url)> Split(string text)
    {
        var parts = new System.Collections.Generic.List<(string, string?)>();
        int last = 0;
        foreach (System.Text.RegularExpressions.Match m in UrlRe.Matches(text))
        {
            string url = m.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', '»');
            // A skipped match leaves last unchanged, so its characters land in the following plain
            // piece rather than being lost.
            if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri)) continue;
            if (uri.Scheme != System.Uri.UriSchemeHttp && uri.Scheme != System.Uri.UriSchemeHttps) continue;
            if (m.Index > last) parts.Add((text[last..m.Index], null));
            parts.Add((url, uri.AbsoluteUri));
            last = m.Index + url.Length;
        }
        if (last < text.Length) parts.Add((text[last..], null));
        return parts;
    }
}

/// <summary>Публичные данные сайта (api/news). Без авторизации.</summary>
public static class NewsClient
{
    private static readonly string SiteBase = Endpoints.SiteBase;
    private static readonly string[] Months =
        { "января", "февраля", "марта", "апреля", "мая", "июня",
          "июля", "августа", "сентября", "октября", "ноября", "декабря" };

    /// <summary>
    /// Converts to the machine's local time first; month 1 to 12 indexes Months 0 to 11, and an
    /// out-of-range timestamp throws and yields an empty string.
    /// </summary>
    public static string FormatDate(long ts)
    {
        try
        {
            var d = System.DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime();
            return $"{d.Day} {Months[d.Month - 1]} {d.Year}";
        }
        catch { return ""; }
    }

    /// <summary>Новость целиком (все элементы) или null при ошибке.</summary>
    public static async System.Threading.Tasks.Task<NewsPost?> FetchAsync()
    {
        // One 20 second token covers the list request, the post request and every image download,
        // so slow images share the same budget.
        using var cts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(20));
        // Network, timeout and JSON errors here are not caught and reach the caller; null comes
        // only from a non-array list or no usable entry.
        string listJson = await Net.Http.GetStringAsync(
            SiteBase + "/stats/api/news", cts.Token);
        using var listDoc = System.Text.Json.JsonDocument.Parse(listJson);
        var root = listDoc.RootElement;
        if (root.ValueKind != System.Text.Json.JsonValueKind.Array) return null;

        // Самый свежий по ts; при равенстве — первый в списке.
        string? bestId = null;
        string? bestSummary = null;
        // Starting at -1 lets an entry with ts 0, or with ts missing and read as 0, still win;
        // negative timestamps never do.
        long best = -1;
        bool bestFull = false;
        foreach (var el in root.EnumerateArray())
        {
            if (el.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
            long ts = el.TryGetProperty("ts", out var tsEl) && tsEl.TryGetInt64(out var t) ? t : 0;
            // Strict comparison keeps the earlier of equal timestamps: for ts 5, 9, 9 the second
            // entry wins, and id, summary and full are overwritten together.
            if (ts <= best) continue;
            best = ts;
            bestId = el.TryGetProperty("id", out var idEl) && idEl.ValueKind == System.Text.Json.JsonValueKind.String
                ? idEl.GetString() : null;
            bestSummary = el.TryGetProperty("summary", out var sumEl) && sumEl.ValueKind == System.Text.Json.JsonValueKind.String
                ? sumEl.GetString() : "";
            bestFull = el.TryGetProperty("full", out var fullEl) && fullEl.ValueKind == System.Text.Json.JsonValueKind.True;
        }
        // If the winning entry lacks a string id the result is null, even when an older entry had
        // one.
        if (bestId == null || best < 0) return null;

        var blocks = new System.Collections.Generic.List<NewsBlock>();
        if (bestFull)
        {
            string url = SiteBase + "/stats/api/news/" + System.Uri.EscapeDataString(bestId);
            listJson = await Net.Http.GetStringAsync(url, cts.Token);
            using var postDoc = System.Text.Json.JsonDocument.Parse(listJson);
            root = postDoc.RootElement;
            if (root.TryGetProperty("blocks", out var blocksEl) && blocksEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var el in blocksEl.EnumerateArray())
                {
                    // Blocks are parsed one at a time, so images download in sequence; rejected or
                    // unknown blocks are skipped without failing the post.
                    var block = await ParseBlockAsync(el, cts.Token);
                    if (block != null) blocks.Add(block);
                }
        }
        // Also covers a full post whose blocks all failed, so a returned post always has at least
        // one block.
        if (blocks.Count == 0)
            blocks.Add(new NewsBlock("p", "", new System.Collections.Generic.List<NewsRun>
            {
                new(bestSummary ?? "", false, false, false)
            }, new System.Collections.Generic.List<System.Collections.Generic.List<NewsRun>>(), 0, null));

        return new NewsPost(best, bestSummary ?? "", blocks);
    }

    private static string Str(System.Text.Json.JsonElement el, string name)
        => el.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String ? p.GetString() ?? "" : "";

    private static bool Flag(System.Text.Json.JsonElement el, string name)
        => el.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.True;

    private static System.Collections.Generic.List<NewsRun> ParseRuns(System.Text.Json.JsonElement arr)
    {
        var runs = new System.Collections.Generic.List<NewsRun>();
        if (arr.ValueKind != System.Text.Json.JsonValueKind.Array) return runs;
        foreach (var r in arr.EnumerateArray())
        {
            if (r.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
            runs.Add(new NewsRun(Str(r, "x"), Flag(r, "b"), Flag(r, "u"), Flag(r, "s")));
        }
        return runs;
    }

    /// <summary>Разбор одного блока; картинка подтягивается с сайта (абсолютный путь внутри /stats).</summary>
    private static async System.Threading.Tasks.Task<NewsBlock?> ParseBlockAsync(
        System.Text.Json.JsonElement el, System.Threading.CancellationToken ct)
    {
        if (el.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        string type = Str(el, "t");
        string align = Str(el, "a");
        int width = el.TryGetProperty("w", out var w) && w.TryGetInt32(out var wv) ? wv : 0;
        var runs = el.TryGetProperty("c", out var c) ? ParseRuns(c) : new System.Collections.Generic.List<NewsRun>();
        var items = new System.Collections.Generic.List<System.Collections.Generic.List<NewsRun>>();
        if (el.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var it in itemsEl.EnumerateArray()) items.Add(ParseRuns(it));

        switch (type)
        {
            case "sh":
            case "h":
            case "p":
            case "ul":
            case "ol":
            case "hr":
                // List and rule blocks always carry an empty alignment; text blocks keep the a
                // value.
                return new NewsBlock(type, type is "ul" or "ol" or "hr" ? "" : align, runs, items, width, null);
            case "img":
                string src = Str(el, "src");                       // относительный, из api
                // Only paths under this prefix, compared case-sensitively, are fetched; any other
                // src drops the block without a request.
                if (!src.StartsWith("/stats/news-img/", System.StringComparison.Ordinal)) return null;
                try
                {
                    // Cancellation is rethrown so the shared timeout aborts the whole fetch, while
                    // any other download error drops only this image.
                    byte[] bytes = await Net.Http.GetByteArrayAsync(SiteBase + src, ct);
                    // Images above 6 MiB (6,291,456 bytes) are discarded after download.
                    return bytes.Length <= 6 * 1024 * 1024 ? new NewsBlock(type, align, runs, items, width, bytes) : null;
                }
                catch (System.OperationCanceledException) { throw; }
                catch { return null; }
            default:
                return null;
        }
    }
}

/// <summary>Без сети — null.</summary>
public static class PingClient
{
    /// <summary>
    /// An unparsable site address gives null at once. Up to three ICMP echoes are sent with a 2
    /// second timeout, and the successful ones are averaged. Only when none succeed are TCP
    /// connects timed instead.
    /// </summary>
    public static async System.Threading.Tasks.Task<int?> MeasureAsync()
    {
        System.Uri site;
        try { site = new System.Uri(Endpoints.Site); } catch { return null; }
        // Сначала ICMP; если не ответил — время TCP-подключения.
        var icmp = new System.Collections.Generic.List<long>();
        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    var r = await ping.SendPingAsync(site.Host, 2000);
                    if (r.Status == System.Net.NetworkInformation.IPStatus.Success) icmp.Add(r.RoundtripTime);
                }
                catch { }
                await System.Threading.Tasks.Task.Delay(150);
            }
        }
        catch { }
        // Math.Round rounds halves to even: replies of 20 and 21 ms average 20.5 and report 20.
        if (icmp.Count > 0) return (int)System.Math.Round(icmp.Average());

        var tcp = new System.Collections.Generic.List<long>();
        for (int i = 0; i < 3; i++)
        {
            try
            {
                // The stopwatch spans host name resolution as well as the handshake, since
                // ConnectAsync gets the host name.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                using var client = new System.Net.Sockets.TcpClient();
                using var cts = new System.Threading.CancellationTokenSource(2000);
                await client.ConnectAsync(site.Host, site.Port, cts.Token);
                watch.Stop();
                tcp.Add(watch.ElapsedMilliseconds);
            }
            catch { }
        }
        return tcp.Count > 0 ? (int)tcp.Min() : null;   // минимум — ближе к честному пингу
    }
}
