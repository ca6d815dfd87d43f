/*
 * Downloads the published release description with an 8 second timeout. It accepts it only if the
 * hash is 64 characters, the size positive and the URL absolute; any error gives null.
 */
using System;

namespace PriveRex;

public record LinuxRelease(string Sha256, long Size, string Url);

/// <summary>Опубликованный релиз. Сбой не валит лаунчер — как у ping.</summary>
public static class ReleaseClient
{
    public static readonly string Url = Endpoints.Release;

    public static async System.Threading.Tasks.Task<LinuxRelease?> FetchAsync()
    {
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(8));
            byte[] data = await Net.Http.GetByteArrayAsync(Url, cts.Token);
            var r = System.Text.Json.JsonSerializer.Deserialize<LinuxRelease>(data, Json);
            return r is { Sha256.Length: 64, Size: > 0 } &&
                   System.Uri.IsWellFormedUriString(r.Url, System.UriKind.Absolute) ? r : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Snake-case naming maps the JSON keys sha256, size and url onto the record, matched
    /// case-insensitively.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };
}
