using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using PriveRex.Linux;

namespace PriveRex.Tests;

// The window asks the site (TestEnv.Base) for news and status: one at a time with the site's tests.
[Collection("Site")]
public class MainWindowTests
{
    [AvaloniaFact]
    public void PagesOpenAndReturnAndPrimaryFollowsState()
    {
        var w = new MainWindow(false);
        w.Show();
        try
        {
            string Label() => w.PrimaryLabel.IsVisible ? w.PrimaryLabel.Text ?? "" : "";
            // Nothing is installed in the test home: OnOpened's check offers the install.
            Assert.Equal("Установить лаунчер", Label());
            Assert.Contains("active", w.Primary.Classes);

            void Tap(Control c)
            {
                w.UpdateLayout();
                Assert.True(c.IsEffectivelyVisible);
                var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
                w.MouseDown(p, MouseButton.Left);
                w.MouseUp(p, MouseButton.Left);
            }
            void Shows(Panel page)
            {
                var pages = new Panel[] { w.SettingsPage, w.ModsPage, w.NewsPage, w.FeedbackPage, w.ThanksPage, w.ConfirmPage };
                foreach (var p in pages) Assert.Equal(p == page, p.IsVisible);
                // The news pops up over the main page.
                Assert.Equal(page == w.MainPage || page == w.NewsPage, w.MainPage.IsVisible);
            }

            Shows(w.MainPage);
            Tap(w.SettingsLink);
            Shows(w.SettingsPage);
            Assert.False(w.SettingsLink.IsVisible);
            Tap(w.BackLink);
            Shows(w.MainPage);
            Tap(w.ModsLink);
            Shows(w.ModsPage);
            Tap(w.BackLink);
            Shows(w.MainPage);
            Tap(w.NewsLink);
            Shows(w.NewsPage);
            Tap(w.NewsOk);
            Shows(w.MainPage);
            Assert.False(w.BackLink.IsVisible);

            var setState = typeof(MainWindow).GetMethod("SetState", BindingFlags.NonPublic | BindingFlags.Instance)!;
            setState.Invoke(w, [UiState.Play]);
            Assert.Equal("Играть", Label());
            setState.Invoke(w, [UiState.Update]);
            Assert.Equal("Обновить", Label());
            setState.Invoke(w, [UiState.Updating]);
            Assert.Equal("", Label());
            Assert.DoesNotContain("active", w.Primary.Classes);
            setState.Invoke(w, [UiState.Checking]);
            Assert.Equal("Проверка…", Label());
            Assert.DoesNotContain("active", w.Primary.Classes);
        }
        finally { w.Close(); }
    }
}
