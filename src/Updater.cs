using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace PriveRex;

/// <summary>Fetches the manifest, maintains local copies of game and mods. No UI.</summary>
public class Updater
{
    public static readonly string ManifestUrl = Endpoints.Manifest;
    private const string StateFileName = ".landeto-installed.json";
    private const string EnabledFileName = ".landeto-enabled.json";
    // The old disable marker; removed once the list of enabled mods is saved
    private const string LegacyDisabledFileName = ".landeto-disabled.json";
    public const string DisabledSuffix = ".disabled";
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _gameDir;
    private readonly string _profileDir;

    public Updater(string gameDir, string profileDir)
    {
        // Both roots are made absolute once, because Resolve compares resolved paths against them
        // by prefix.
        _gameDir = Path.GetFullPath(gameDir);
        _profileDir = Path.GetFullPath(profileDir);
    }

    // --- Manifest ---

    public async Task<Manifest> FetchManifest(CancellationToken ct = default)
    {
        var json = await Net.Http.GetByteArrayAsync(ManifestUrl, ct);
        // The null-forgiving operator only silences the compiler; the null case is still handled
        // by the checks below.
        var m = JsonSerializer.Deserialize<Manifest>(json, Json)!;
        // BaseUrl is where the files themselves get pulled from - a manifest from the right
        // address pointing anywhere else would hand the launcher somebody else's executables
        if (m is not null && !Net.IsTrustedUrl(m.BaseUrl, Endpoints.AllowHttpManifest))
            throw new Exception("Сервер обновлений прислал небезопасный адрес файлов. Напиши администратору.");
        // FilesForThisOs must hold at least one entry; an empty build is refused rather than
        // treated as "nothing to install".
        if (m is null || m.Files is null || !m.FilesForThisOs.Any())
            throw new Exception("На сервере пустая сборка модов. Напиши администратору.");
        // A running debug install must never be pointed at the production server or pull its files
        if (Endpoints.IsDebug && m.BaseUrl.Contains("landeto.com", StringComparison.OrdinalIgnoreCase))
            throw new Exception("Debug-лаунчер получил манифест с боевым адресом. Остановлено, чтобы не затронуть прод.");
        // Blocked paths never reach the plan, even from a compromised or misconfigured manifest
        m = m with { Files = m.Files.Where(f => !Safety.Blocked(f.Path)).ToList() };
        return m;
    }

    // Rooted path ("game/..." or "profile/...") -> real path on disk.
    // Nothing can point outside those two folders - the manifest is remote input.
    private string Resolve(string rel)
    {
        if (Safety.Blocked(rel))
            throw new Exception("Путь запрещён: " + rel);
        // "game" with no slash resolves to the root itself, which then fails the prefix check
        // below, so only files inside a root pass.
        var slash = rel.IndexOf('/');
        var root = slash < 0 ? rel : rel[..slash];
        var sub = slash < 0 ? "" : rel[(slash + 1)..];

        var baseDir = root switch { "game" => _gameDir, "profile" => _profileDir, _ => throw new Exception("Неизвестный корень: " + rel) };
        var full = Path.GetFullPath(Path.Combine(baseDir, sub.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling like "game2" from matching "game"; ".." segments
        // are already collapsed by GetFullPath.
        if (!full.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Недопустимый путь: " + rel);
        return full;
    }

    public static async Task<string> Sha256(string file, CancellationToken ct = default)
    {
        await using var fs = File.OpenRead(file);
        var hash = await SHA256.HashDataAsync(fs, ct);
        // Lowercase hex, matching how manifest hashes are compared with == in Plan and Apply.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    // --- Installed state (which manifest files were installed, to know which ones are no longer needed) ---

    private string StatePath => Path.Combine(_profileDir, StateFileName);
    private string EnabledPath => Path.Combine(_profileDir, EnabledFileName);

    private HashSet<string>? _enabled;

    // Which optional mods the user switched on. Read from the file on every call and kept
    // in memory; an unreadable or missing file means nothing is switched on.
    private HashSet<string> ReadEnabled()
    {
        HashSet<string>? saved = null;
        try { if (File.Exists(EnabledPath)) saved = JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(EnabledPath)); } catch { }
        // The cache is refreshed on every read, so IsModEnabled sees a value even if nothing was
        // loaded yet.
        return _enabled = saved ?? new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Callers get a copy so editing it cannot change the cached set without going through
    /// SaveEnabled.
    /// </summary>
    public HashSet<string> LoadEnabled() => new(ReadEnabled());

    private void SaveEnabled(HashSet<string> enabled)
    {
        Directory.CreateDirectory(_profileDir);
        var tmp = EnabledPath + ".tmp";
        // Written to a temp file then moved over, so a crash mid-write never leaves a half-written
        // list; sorted for a stable file.
        File.WriteAllText(tmp, JsonSerializer.Serialize(enabled.OrderBy(p => p, StringComparer.Ordinal)));
        File.Move(tmp, EnabledPath, overwrite: true);
        _enabled = new HashSet<string>(enabled);
        // The old marker is no longer used
        try { File.Delete(Path.Combine(_profileDir, LegacyDisabledFileName)); } catch { }
    }

    public bool IsModEnabled(Manifest m, string path) => !m.CanDisable(path) || (_enabled ?? ReadEnabled()).Contains(path);

    // Flipping an optional mod off or on - the file is renamed to or from its .disabled twin,
    // so Valheim never loads a switched-off mod
    public void SetModEnabled(Manifest m, string path, bool enabled)
    {
        // Switching a required mod on is allowed and just records it; only switching it off is
        // refused.
        if (!enabled && !m.CanDisable(path))
            throw new InvalidOperationException("Этот мод нужен для игры на сервере, его нельзя отключить.");
        var set = LoadEnabled();
        if (enabled) set.Add(path); else set.Remove(path);
        // The list is saved before the rename, so if the file is missing or the move fails, the
        // next Plan still puts the file under the chosen name.
        SaveEnabled(set);

        var fromRel = enabled ? path + DisabledSuffix : path;
        var toRel = enabled ? path : path + DisabledSuffix;
        var from = Resolve(fromRel);
        var to = Resolve(toRel);
        if (File.Exists(from)) File.Move(from, to, overwrite: true);
    }

    private Dictionary<string, string> LoadState()
    {
        try
        {
            var text = File.ReadAllText(StatePath);
            // Old format was just an array of paths - convert on read, next save will write the new one
            if (text.TrimStart().StartsWith('['))
                return (JsonSerializer.Deserialize<List<string>>(text) ?? new()).ToDictionary(p => p, _ => "", StringComparer.Ordinal);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(text) is { } d
                ? new Dictionary<string, string>(d, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch { return new Dictionary<string, string>(StringComparer.Ordinal); }
    }

    private void SaveState(Dictionary<string, string> state)
    {
        Directory.CreateDirectory(_profileDir);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(new SortedDictionary<string, string>(state, StringComparer.Ordinal)));
    }

    // --- Сравнение: что скачивать и что удалять ---

    public async Task<SyncPlan> Plan(Manifest m, CancellationToken ct = default)
    {
        var previous = LoadState();
        var installedNow = new Dictionary<string, string>(StringComparer.Ordinal);
        var needed = new List<ManifestFile>();

        // Which optional mods are switched off. Required ones can't be switched off,
        // so whatever's recorded for them is ignored
        var chosen = LoadEnabled();
        // A null Mods list means nothing is switched off; mods marked Required are never in this
        // set whatever the saved list says.
        var disabled = (m.Mods ?? new List<ModInfo>()).Where(mod => !mod.Required && !chosen.Contains(mod.Path)).Select(mod => mod.Path).ToHashSet(StringComparer.Ordinal);
        var strayTwins = new List<string>(); // the other twin of a file, left over from before the user switched something

        foreach (var f in m.FilesForThisOs)
        {
            var shouldBeDisabled = disabled.Contains(f.Path);
            var local = Resolve(shouldBeDisabled ? f.Path + DisabledSuffix : f.Path);
            var twin = shouldBeDisabled ? f.Path : f.Path + DisabledSuffix;
            // Resolve throws on blocked or unknown-root paths, so a bad manifest entry aborts the
            // whole plan here.
            if (File.Exists(Resolve(twin))) strayTwins.Add(twin);

            var exists = File.Exists(local);
            previous.TryGetValue(f.Path, out var installedHash);

            // A mutable file already there with the hash we've written ourselves before -
            // don't hash it on every check, the game rewrites it on its own.
            if (f.Mutable && exists && installedHash == f.Sha256)
            {
                installedNow[f.Path] = f.Sha256;
                continue;
            }

            // Size is compared first so a wrong-length file is caught without hashing it.
            var ok = exists && new FileInfo(local).Length == f.Size && await Sha256(local, ct) == f.Sha256;
            // The player's own version of a keep-existing file that the launcher never installed -
            // leave it alone, don't overwrite it and don't track it
            if (f.KeepExisting && exists && !ok && installedHash is null)
                continue;
            // Recorded even when a download is still pending, so the file counts as installed only
            // once Apply saves this state.
            installedNow[f.Path] = f.Sha256;
            if (!ok) needed.Add(f);
        }

        // Anything that was installed before but isn't in the new manifest anymore - remove it.
        // Only inside profile/. No deleting from a list of known mods, because someone might have their own mod there.
        var toDelete = previous.Keys
            .Where(p => !installedNow.ContainsKey(p) && p.StartsWith("profile/", StringComparison.Ordinal))
            .SelectMany(p => new[] { p, p + DisabledSuffix }) // both twins, whichever of them is on disk
            .Where(p => { try { return File.Exists(Resolve(p)); } catch { return false; } })
            .Concat(strayTwins)
            .ToList();

        return new SyncPlan(m, needed, installedNow, toDelete, disabled);
    }

    // --- Applying plan ---

    public async Task Apply(SyncPlan plan, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // At least 1 so the progress division never divides by zero when nothing is downloaded.
        long total = Math.Max(1, plan.DownloadBytes);
        long done = 0;
        var reporter = new ThrottledProgress(progress);

        foreach (var f in plan.Needed)
        {
            // Switched off - still downloaded (so switching it on later needs no extra fetch), but to its
            // .disabled twin; installedNow stays keyed on the original path on purpose
            var local = Resolve(plan.Disabled.Contains(f.Path) ? f.Path + DisabledSuffix : f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            // Downloading into ".part" keeps the real file untouched until the hash has been
            // checked.
            var tmp = local + ".part";
            long fileDone = 0;
            // Files are fetched by their hash under BaseUrl, so BaseUrl is expected to end with a
            // slash.
            await Download(plan.Manifest.BaseUrl + f.Sha256, tmp, n =>
            {
                fileDone += n;
                // Reading more than the manifest promised for this file means a swapped-in
                // file, nothing to do but stop
                if (fileDone > f.Size)
                    throw new Exception("Файл больше ожидаемого: " + f.Path + ". Попробуй ещё раз.");
                done += n;
                reporter.Report((double)done / total);
            }, ct);

            var got = await Sha256(tmp, ct);
            if (got != f.Sha256)
            {
                File.Delete(tmp);
                throw new Exception("Файл повреждён при загрузке: " + f.Path + ". Попробуй ещё раз.");
            }
            // Overwrite - mandatory mods have to be REPLACED on every update,
            // otherwise a mod update wouldn't reach earlier players
            try { File.Move(tmp, local, overwrite: true); }
            catch (IOException) { throw new Exception("Не удалось заменить файлы. Закрой Valheim и попробуй снова."); }
            if (f.Executable) MakeExecutable(local);
        }

        // Deletion comes after all downloads succeed, so a failed update never removes files;
        // single delete failures are ignored.
        foreach (var p in plan.ToDelete)
            try { File.Delete(Resolve(p)); } catch { }

        // State is saved last; if any download throws, the old state stays and the next Plan
        // repeats the work.
        SaveState(plan.InstalledNow);
        progress?.Report(1.0);
    }

    // --- Updating the launcher itself ---
    // The same size cap and sha256 check as gameplay files, for a new launcher build

    public async Task DownloadRelease(LinuxRelease release, string dest, IProgress<double>? progress, CancellationToken ct = default)
    {
        long total = Math.Max(1, release.Size);
        long done = 0;
        var reporter = new ThrottledProgress(progress);
        // Only a trusted address
        if (!Net.IsTrustedUrl(release.Url, Endpoints.AllowHttpRelease))
            throw new Exception("Небезопасный адрес обновления лаунчера.");
        await Download(release.Url, dest, n =>
        {
            done += n;
            // Checked on every chunk, so an oversized body stops downloading as soon as it passes
            // release.Size.
            if (done > release.Size) // same cap as the game files - what the manifest promised is what lands on disk
                throw new Exception("Новая версия лаунчера больше ожидаемого. Попробуй ещё раз.");
            reporter.Report((double)done / total);
        }, ct);

        // Compared ignoring case because the release hash may come in either hex case.
        if (!string.Equals(await Sha256(dest, ct), release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(dest);
            throw new Exception("Новая версия лаунчера скачалась с ошибкой. Попробуй ещё раз.");
        }
    }

    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    private static async Task Download(string url, string dest, Action<int> onBytes, CancellationToken ct)
    {
        var buf = new byte[64 * 1024];
        using var resp = await Net.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        // File.Create truncates any leftover partial file from an earlier attempt.
        await using var dst = File.Create(dest);
        // The client's timeout ends with the headers, so a body that stops coming for StallTimeout
        // ends the download instead of leaving it waiting for ever.
        using var stalled = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stalled.CancelAfter(StallTimeout);
        int n;
        while ((n = await src.ReadAsync(buf, stalled.Token)) > 0)
        {
            stalled.CancelAfter(StallTimeout);
            onBytes(n);
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
        }
    }

    // --- Инициализация и запуск Valheim через Steam ---

    public void Launch(Manifest m) => GameLauncher.Launch(m, _gameDir);

    /// <summary>rwxr-xr-x</summary>
    public static void MakeExecutable(string path)
        => File.SetUnixFileMode(path,
               UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
               UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
               UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
}

/// <summary>Relays progress to the UI at most ~200 times over the whole download.
/// Without this, every 64 KB read means one dispatcher call -
/// a full update blasts the UI thread with tens of thousands of messages.</summary>
internal sealed class ThrottledProgress
{
    private readonly IProgress<double>? _target;
    private int _lastStep = -1;

    public ThrottledProgress(IProgress<double>? target) => _target = target;

    public void Report(double fraction)
    {
        if (_target is null) return;
        // Progress is bucketed into 200 steps; e.g. 0.503 and 0.504 both fall in step 100, so only
        // the first is passed on.
        var step = (int)(Math.Clamp(fraction, 0, 1) * 200);
        if (step == _lastStep) return;
        _lastStep = step;
        _target.Report(fraction);
    }
}
