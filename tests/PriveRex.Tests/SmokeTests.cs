using Avalonia.Headless.XUnit;
using PriveRex.Linux;

namespace PriveRex.Tests;

public class SmokeTests
{
    [AvaloniaFact]
    public void WindowOpens()
    {
        var w = new MainWindow();
        w.Show();
        Assert.True(w.IsVisible);
    }
}
