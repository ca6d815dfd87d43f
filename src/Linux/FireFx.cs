using System;
using System.Runtime.InteropServices;

namespace PriveRex.Linux;

/// <summary>
/// The procedural fire behind the window: value noise scrolled upward and faded with height,
/// drawn at a coarse resolution of its own. A pure function of t: the same t draws the same frame.
/// </summary>
public sealed class FireFx
{
    // Buffer pixels are at most this many wide; the window stretches the bitmap over itself.
    private const int MaxBufW = 240;
    // Logical pixels per buffer pixel, before the cap.
    private const float Cell = 4;
    // A cold fire reaches full height over this many seconds.
    private const double CatchSeconds = 4;

    private static readonly uint[] Palette = BuildPalette();
    private float[] _u = Array.Empty<float>();
    private float[] _v = Array.Empty<float>();

    public FireFx(bool hot) { Lit = hot; }

    public bool Lit { get; }
    public int BufW { get; private set; } = 1;
    public int BufH { get; private set; } = 1;
    public byte[] Pixels { get; private set; } = new byte[4];

    public void Resize(int width, int height, float scale)
    {
        BufW = Math.Clamp((int)(width / (Cell * Math.Max(scale, 1e-3f))), 1, MaxBufW);
        BufH = Math.Max(1, (int)Math.Round((double)height * BufW / Math.Max(width, 1)));
        Pixels = new byte[BufW * BufH * 4];
        // Noise coordinates in units of the buffer's height, so the flames keep their shape at
        // any size: u across, v upward from the bottom edge (0 at the bottom row, 1 at the top).
        _u = new float[BufW];
        _v = new float[BufH];
        for (int x = 0; x < BufW; x++) _u[x] = (float)x / BufH;
        for (int y = 0; y < BufH; y++) _v[y] = 1f - (y + 0.5f) / BufH;
    }

    public void Render(double t)
    {
        // The cold fire's height ramps from nothing (smoothstep over CatchSeconds); a hot one is full.
        double c = Lit ? 1 : Math.Clamp(t / CatchSeconds, 0, 1);
        float ramp = (float)(c * c * (3 - 2 * c));
        // Time offsets wrap at the noise's vertical period (256) and the sway's (2π), so float
        // precision holds however long the window stays open, with no jump at the wrap.
        float o1 = (float)(t * 1.1 % 256), o2 = (float)(t * 2.3 % 256), o3 = (float)(t * 4.1 % 256);
        float sway = (float)(t * 1.3 % (2 * Math.PI));
        var px = MemoryMarshal.Cast<byte, uint>(Pixels.AsSpan());
        for (int y = 0; y < BufH; y++)
        {
            float v = _v[y];
            // Flames reach about 45% of the height; rows above the ramp's reach stay black.
            float baseHeat = ramp - v * 2.2f;
            int row = y * BufW;
            if (baseHeat <= -0.6f * ramp)
            {
                px.Slice(row, BufW).Fill(Palette[0]);
                continue;
            }
            for (int x = 0; x < BufW; x++)
            {
                float u = _u[x] + 0.04f * MathF.Sin(v * 7f + sway);
                float n = 0.55f * Noise(u * 5f, v * 3f - o1)
                        + 0.3f * Noise(u * 11f + 17f, v * 7f - o2)
                        + 0.15f * Noise(u * 23f + 41f, v * 15f - o3);
                float heat = baseHeat + (n - 0.5f) * 1.2f * ramp;
                if (heat > 0) heat *= 0.7f + 0.6f * n;
                px[row + x] = Palette[(int)(Math.Clamp(heat, 0f, 1f) * 255)];
            }
        }
    }

    // Smooth value noise on an integer lattice, 0..1, periodic in y every 256.
    private static float Noise(float x, float y)
    {
        float fx = MathF.Floor(x), fy = MathF.Floor(y);
        int ix = (int)fx, iy = (int)fy;
        float sx = x - fx, sy = y - fy;
        sx = sx * sx * (3 - 2 * sx);
        sy = sy * sy * (3 - 2 * sy);
        float a = Hash(ix, iy), b = Hash(ix + 1, iy), c = Hash(ix, iy + 1), d = Hash(ix + 1, iy + 1);
        return a + (b - a) * sx + (c - a) * sy + (a - b - c + d) * sx * sy;
    }

    private static float Hash(int x, int y)
    {
        uint h = (uint)x * 374761393u + (uint)(y & 255) * 668265263u;
        h = (h ^ (h >> 13)) * 1274126177u;
        return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
    }

    // Heat 0..255 to Bgra8888 (opaque, so premultiplied as is): black, dark red, orange, yellow.
    private static uint[] BuildPalette()
    {
        (float At, float R, float G, float B)[] stops =
            { (0f, 0, 0, 0), (0.3f, 110, 8, 0), (0.55f, 220, 60, 0), (0.8f, 255, 150, 10), (1f, 255, 235, 110) };
        var p = new uint[256];
        for (int i = 0; i < 256; i++)
        {
            float h = i / 255f;
            int k = 1;
            while (k < stops.Length - 1 && h > stops[k].At) k++;
            var (a, b) = (stops[k - 1], stops[k]);
            float f = (h - a.At) / (b.At - a.At);
            uint r = (uint)(a.R + (b.R - a.R) * f), g = (uint)(a.G + (b.G - a.G) * f), bl = (uint)(a.B + (b.B - a.B) * f);
            p[i] = 0xFF000000u | r << 16 | g << 8 | bl;
        }
        return p;
    }
}
