namespace PriveRex;

public record ModInfo(string Path, string Name, string Description = "",
                      bool Required = false, bool Hidden = false, string? Warning = null)
{
    /// <summary>Only a mod that is both required and hidden is left out of the list.</summary>
    public bool IsListed => !Required || !Hidden;
}

public record Manifest(string BaseUrl, string Server, List<ManifestFile> Files,
                       List<ModInfo>? Mods = null)
{
    /// <summary>Files for this OS only — the platform split gate.</summary>
    public IEnumerable<ManifestFile> FilesForThisOs =>
        Files.Where(f => f.ForThisOs);

    /// <summary>Mods to show/install here: must have at least one file for
    /// this OS — a Windows-only mod has no Linux equivalent.</summary>
    public IEnumerable<ModInfo> ModsForThisOs =>
        (Mods ?? []).Where(mod => Files.Any(f => f.Path == mod.Path && f.ForThisOs));

    /// <summary>
    /// A path that matches no mod returns false, the same as a required mod, so only a listed
    /// optional mod can be turned off.
    /// </summary>
    public bool CanDisable(string path)
    {
        var mod = Mods?.FirstOrDefault(m => m.Path == path);
        return mod is { Required: false };
    }
}

/// <summary>One file of the manifest: "game/..." or "profile/...", with its size and sha256.</summary>
public record ManifestFile(string Path, long Size, string Sha256, string? Os = null,
                           bool Mutable = false, bool KeepExisting = false, bool Executable = false)
{
    /// <summary>No OS given, or linux: the file belongs to this platform.</summary>
    public bool ForThisOs => string.IsNullOrEmpty(Os) || Os.Equals("linux", StringComparison.OrdinalIgnoreCase);
}

/// <summary>What a sync would do. Pure diff, no side effects.</summary>
public record SyncPlan(Manifest Manifest, List<ManifestFile> Needed,
                       Dictionary<string, string> InstalledNow,
                       List<string> ToDelete, HashSet<string> Disabled)
{
    /// <summary>
    /// Disabled plays no part here. The plan is up to date only when nothing needs downloading and
    /// nothing needs deleting.
    /// </summary>
    public bool UpToDate => Needed.Count == 0 && ToDelete.Count == 0;
    /// <summary>
    /// This is the total of the listed sizes of the needed files. It is zero when Needed is empty.
    /// </summary>
    public long DownloadBytes => Needed.Sum(f => f.Size);
}
