using System;
using System.Linq;
using System.Reflection;

namespace PriveRex;

// Where the launcher looks for things:
//
//   release - landeto.com.  The compiled-in default.
//   debug   - a base URL compiled in as the "DebugBase" assembly metadata
//             entry; absent or empty in a release build.
//   ad hoc  - LANDETO_SITE / LANDETO_MANIFEST / LANDETO_STATUS /
//             LANDETO_RELEASE environment variables.
//
// SITE is what every relative asset path in the manifest is joined onto.
internal static class Endpoints
{
    // Read from the assembly metadata; null when it is absent or empty.
    private static readonly string DebugBase;

    /// <summary>
    /// Read once; every endpoint below depends on this single value.
    /// </summary>
    static Endpoints()
    {
        var value = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "DebugBase")?.Value;
        // A trailing slash is trimmed so "Site + path" never doubles it.
        DebugBase = !string.IsNullOrEmpty(value) ? value.TrimEnd('/') : null;
    }

    // An environment override is honoured, except that a debug build ignores
    // one pointing back at the release site.
    private static string Env(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // The match is case-insensitive and anywhere in the string, so any URL containing the site
        // name falls back to the debug base.
        if (IsDebug && value != null &&
            value.Contains("landeto.com", StringComparison.OrdinalIgnoreCase))
            return null;
        return value;
    }

    /// <summary>Built against a debug base URL.</summary>
    public static bool IsDebug => DebugBase != null;

    /// <summary>The site origin - what relative asset paths are joined onto.</summary>
    public static string Site => DebugBase ?? "https://landeto.com";

    /// <summary>
    /// LANDETO_SITE only affects SiteBase; Manifest, Status and Release still build on Site.
    /// </summary>
    public static string SiteBase =>
        (Env("LANDETO_SITE") ?? Site).TrimEnd('/');

    public static string Manifest => Env("LANDETO_MANIFEST") ?? Site + "/launcher/manifest.json";
    public static string Status => Env("LANDETO_STATUS") ?? Site + "/api/status";
    public static string Release => Env("LANDETO_RELEASE") ?? Site + "/launcher/linux.json";

    /// <summary>
    /// The one place http:// is tolerated: a debug build, or an explicit
    /// ad hoc URL.
    /// </summary>
    public static bool AllowHttpManifest =>
        IsDebug || Env("LANDETO_MANIFEST") != null;

    /// <summary>
    /// Setting LANDETO_RELEASE, even to an https URL, is enough to allow http here.
    /// </summary>
    public static bool AllowHttpRelease =>
        IsDebug || Env("LANDETO_RELEASE") != null;
}
