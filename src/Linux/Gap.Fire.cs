// TEMPORARY compile gap: replaced by src/Linux/FireFx.cs and FireStamp.cs (issue 5). Delete this file then.
namespace PriveRex.Linux;

public sealed class FireFx
{
    public FireFx(bool hot) { Lit = hot; }
    public bool Lit { get; }
    public int BufW { get; private set; } = 1;
    public int BufH { get; private set; } = 1;
    public byte[] Pixels { get; private set; } = new byte[4];
    public void Resize(int width, int height, float scale) { }
    public void Render(double t) { }
}

public static class FireStamp
{
    public static bool IsFresh(string path, DateTimeOffset now) => false;
    public static void Touch(string path, DateTimeOffset now) { }
}
