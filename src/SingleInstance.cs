using System;

namespace PriveRex;

/// <summary>Замок держит ОС: погибший процесс освобождает его сам.</summary>
public static class SingleInstance
{
    private static System.IO.FileStream? _lock;
    public static string LockPath => System.IO.Path.Combine(Platform.RuntimeDir(), "vala-launcher" + Suffix + ".lock");

    /// <summary>Замка нет — false, по нему сразу видно «второй экземпляр не дали».</summary>
    public static bool TryAcquire()
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LockPath)!);
            // FileShare.None makes a second open fail with IOException while this handle lives;
            // the handle must stay open, as closing it frees the lock.
            _lock = new System.IO.FileStream(LockPath, System.IO.FileMode.OpenOrCreate,
                System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
            return true;
        }
        catch (System.IO.IOException)
        {
            return false;
        }
        // Каталог недоступен — дверь не запирать.
        catch (System.UnauthorizedAccessException)
        {
            // With an inaccessible directory the launcher still starts, though one copy is then
            // not enforced.
            return true;
        }
    }

    public static void Release()
    {
        _lock?.Dispose();
        _lock = null;
    }

    public static void ReleaseAndDelete()
    {
        Release();
        // Delete only after Release, or the file is still held by this handle.
        try { System.IO.File.Delete(LockPath); } catch { }
    }

    /// <summary>Свой замок на каждый именованный экземпляр и на отладочную сборку.</summary>
    private static string Suffix
    {
        get
        {
            string instance = System.Environment.GetEnvironmentVariable("LANDETO_INSTANCE");
            if (!string.IsNullOrEmpty(instance))
                return "-" + new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(instance, char.IsLetterOrDigit)));
            return Endpoints.IsDebug ? "-debug" : "";
        }
    }
}
