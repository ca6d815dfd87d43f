/*
 * Builds the app's version string, checks that URLs are absolute HTTPS (or HTTP when allowed), and
 * holds one shared HttpClient whose User-Agent carries that version.
 */
namespace PriveRex;

/// <summary>The one place that decides which hosts are trusted.</summary>
public static class Net
{
    public static readonly string Version =
        (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Net).Assembly)
            .GetName().Version?.ToString(2) ?? "1.0";

    /// <summary>
    /// Relative or malformed URLs fail TryCreate and return false.
    /// </summary>
    public static bool IsTrustedUrl(string url, bool allowHttp) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps
            || (allowHttp && uri.Scheme == Uri.UriSchemeHttp));

    public static readonly HttpClient Http = Create();

    private static HttpClient Create()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"PriveRex/{Version}");
        return http;
    }
}
