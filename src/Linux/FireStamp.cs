using System;
using System.Globalization;
using System.IO;

namespace PriveRex.Linux;

/// <summary>
/// The time the fire last burned, so a launcher reopened within ten minutes starts it hot.
/// </summary>
public static class FireStamp
{
    private static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(10);

    /// <summary>A missing or unreadable stamp is not fresh.</summary>
    public static bool IsFresh(string path, DateTimeOffset now)
    {
        try
        {
            var at = DateTimeOffset.Parse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture);
            return now - at <= FreshFor;
        }
        catch { return false; }
    }

    public static void Touch(string path, DateTimeOffset now)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, now.ToString("o", CultureInfo.InvariantCulture));
    }
}
