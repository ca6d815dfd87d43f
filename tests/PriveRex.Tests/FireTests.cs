/*
 * Renders one fire frame at a fixed window size and checks raw pixel bytes, and checks that the
 * fire stamp stays fresh for ten minutes.
 */
using PriveRex.Linux;

namespace PriveRex.Tests;

public class FireTests
{
    /// <summary>
    /// At 1280×800 and scale 1, the buffer is clamp(1280/4, 1, 240) = 240 wide and
    /// round(800·240/1280) = 150 high.
    /// </summary>
    static FireFx Frame(bool hot, double t)
    {
        var f = new FireFx(hot);
        f.Resize(1280, 800, 1);
        f.Render(t);
        return f;
    }

    // Most of the bottom row burns: strong red, more red than blue.
    static bool BurnsAtBottom(FireFx f)
    {
        int hot = 0, y = f.BufH - 1;
        for (int x = 0; x < f.BufW; x++)
        {
            int i = (y * f.BufW + x) * 4;
            // The palette is stored as uint values, so on a little-endian machine each pixel's
            // bytes are blue, green, red, alpha. Offset i+2 is red and i is blue.
            if (f.Pixels[i + 2] > 150 && f.Pixels[i + 2] > f.Pixels[i] + 50) hot++;
        }
        return hot > f.BufW / 2;
    }

    [Fact]
    public void HotFireBurnsAtBottomAndIsDarkAtTop()
    {
        var f = Frame(true, 0);
        Assert.True(f.Lit);
        Assert.Equal(f.BufW * f.BufH * 4, f.Pixels.Length);
        Assert.True(BurnsAtBottom(f));
        // For the top row v is about 0.997, so baseHeat is about −1.19, below −0.6. The row is
        // filled with palette entry 0, which is black.
        for (int i = 0; i < f.BufW * 4; i += 4)
            Assert.True(f.Pixels[i] + f.Pixels[i + 1] + f.Pixels[i + 2] < 30);
    }

    [Fact]
    public void ColdFireStartsBlackAndCatches()
    {
        // At t=0 a cold fire has ramp 0, so baseHeat = −2.2·v ≤ 0 on every row. Every row is then
        // filled black.
        var f = Frame(false, 0);
        Assert.False(f.Lit);
        for (int i = 0; i < f.Pixels.Length; i += 4)
            Assert.Equal(0, f.Pixels[i] + f.Pixels[i + 1] + f.Pixels[i + 2]);
        // At t=5, past the 4-second catch time, the ramp is 1, as for a hot fire.
        Assert.True(BurnsAtBottom(Frame(false, 5)));
    }

    [Fact]
    public void StampIsFreshForTenMinutes()
    {
        var path = Path.Combine(TestEnv.Home, "fire-" + Guid.NewGuid(), "fire.stamp");
        var now = DateTimeOffset.UtcNow;
        Assert.False(FireStamp.IsFresh(path, now));
        FireStamp.Touch(path, now);
        Assert.True(FireStamp.IsFresh(path, now));
        // A stamp 11 minutes old is outside the 10-minute window.
        FireStamp.Touch(path, now.AddMinutes(-11));
        Assert.False(FireStamp.IsFresh(path, now));
    }
}
