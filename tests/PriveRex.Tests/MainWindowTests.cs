/*
 * Drives a headless MainWindow through taps and private calls made by reflection, and checks what
 * it shows. The first test checks which page is visible as links are tapped, and the primary
 * button's label and active class for each UiState. The second checks the ping line's text and
 * when it is visible while the game runs. The third checks what the site, stats and folder links
 * hand to xdg-open. Private member names are looked up as strings through TestEnv, so renaming
 * them in MainWindow breaks these tests.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using PriveRex.Linux;
using Page = PriveRex.Linux.Page;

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
            // A hidden label reads as empty, so states that show no text compare equal to "".
            string Label() => w.PrimaryLabel.IsVisible ? w.PrimaryLabel.Text ?? "" : "";
            // Nothing is installed in the test home: OnOpened's check offers the install.
            Assert.Equal("Установить лаунчер", Label());
            Assert.Contains("active", w.Primary.Classes);

            void Tap(Control c) => TestEnv.Tap(w, c);
            void Shows(Panel page)
            {
                // Each listed page must be visible only when it is the one asked for; MainPage is
                // checked on its own below because it stays up under the news.
                var pages = new Panel[] { w.SettingsPage, w.ModsPage, w.NewsPage, w.FeedbackPage, w.ThanksPage, w.ConfirmPage };
                foreach (var p in pages) Assert.Equal(p == page, p.IsVisible);
                // The news pops up over the main page.
                Assert.Equal(page == w.MainPage || page == w.NewsPage, w.MainPage.IsVisible);
            }

            Shows(w.MainPage);
            Tap(w.SettingsLink);
            Shows(w.SettingsPage);
            // On a sub-page the settings link hides and BackLink takes its place; after NewsOk the
            // back link must be gone again.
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

            // SetState is called directly, so each label is checked without any install check or
            // network answer.
            void SetState(UiState s) => TestEnv.Call(w, "SetState", s);
            SetState(UiState.Play);
            Assert.Equal("Играть", Label());
            SetState(UiState.Update);
            Assert.Equal("Обновить", Label());
            // Updating and Checking are both expected without the active class, unlike the install
            // state asserted at the start.
            SetState(UiState.Updating);
            Assert.Equal("", Label());
            Assert.DoesNotContain("active", w.Primary.Classes);
            SetState(UiState.Checking);
            Assert.Equal("Проверка…", Label());
            Assert.DoesNotContain("active", w.Primary.Classes);
        }
        finally { w.Close(); }
    }

    [AvaloniaFact]
    public void PingLineShowsTheAverageTierWhileTheGameRuns()
    {
        var w = new MainWindow(false);
        w.Show();
        try
        {
            // The window's private queue of recent pings is filled by hand, so no server has to
            // answer.
            var recent = (Queue<int>)typeof(MainWindow).GetField("_pingRecent", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!;
            void Set(UiState s) => TestEnv.Call(w, "SetState", s);
            void Open(Page p) => TestEnv.Call(w, "SetPage", p);
            string Line() => string.Concat(w.PingLine.Inlines!.OfType<Run>().Select(r => r.Text));
            // As PollPingAsync keeps them: the last three successful measurements.
            void Measured(params int[] ms)
            {
                recent.Clear();
                foreach (var m in ms) recent.Enqueue(m);
            }

            Measured(10, 20, 31);
            Set(UiState.Play);
            Assert.False(w.PingLine.IsVisible);
            Set(UiState.GameRunning);
            Assert.True(w.PingLine.IsVisible);
            // For 10, 20 and 31 the line must read 20: the average is 61 / 3 = 20.33, shown as 20,
            // which is in the pingGood tier.
            Assert.Equal(L.F("ping", 20) + " " + L.T("pingGood"), Line());
            // The line must hide on another page and come back on Main, even though the state
            // stays GameRunning.
            Open(Page.Settings);
            Assert.False(w.PingLine.IsVisible);
            Open(Page.Main);
            Assert.True(w.PingLine.IsVisible);

            // These pairs pin the tier edges: 19 is great, 20 good, 40 ok and 90 bad, so any
            // threshold change must update them.
            foreach (var (ms, tier) in new[] { (19, "pingGreat"), (20, "pingGood"), (40, "pingOk"), (90, "pingBad") })
            {
                Measured(ms);
                // SetState is called again after each refill so the window rebuilds the line from
                // the new queue.
                Set(UiState.GameRunning);
                Assert.Equal(L.F("ping", ms) + " " + L.T(tier), Line());
            }
        }
        finally { w.Close(); }
    }

    [AvaloniaFact]
    public void LinksOpenTheSiteStatsAndLauncherFolder()
    {
        // A script named xdg-open, put first on PATH, appends each argument it gets to opened.log,
        // so the links can be checked without a browser.
        var bin = Directory.CreateTempSubdirectory("priverex-open").FullName;
        string log = Path.Combine(bin, "opened.log"), path = Environment.GetEnvironmentVariable("PATH")!;
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
        Updater.MakeExecutable(Path.Combine(bin, "xdg-open"));
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        var w = new MainWindow(false);
        w.Show();
        try
        {
            TestEnv.Tap(w, w.SiteLink);
            TestEnv.Tap(w, w.StatsLink);
            TestEnv.Tap(w, w.SettingsLink);
            TestEnv.Tap(w, w.OpenFolderButton);
            string[] want = [Endpoints.Site + "/", Endpoints.Site + "/stats/me", Platform.AppDir()];
            // Polls up to 50 times at 100 ms (about five seconds) until three lines have arrived.
            for (int i = 0; i < 50 && !(File.Exists(log) && File.ReadAllLines(log).Length >= 3); i++) Thread.Sleep(100);
            // Each opener runs detached, so the lines may land in any order.
            Assert.Equal(want.Order(), File.ReadAllLines(log).Order());
        }
        finally
        {
            w.Close();
            // PATH is restored before the folder is deleted so later tests find the real programs.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(bin, true);
        }
    }
}
