/*
 * Checks how MainWindow renders a news post and the mods list from values written straight into
 * its private fields, with no network. The news test plants a post and opens the News page, then
 * reads back every TextBlock and the single Image. The mods test plants a manifest, an Updater
 * over a temp profile and the Play state. It then taps mod switches and checks both the files on
 * disk and Updater.IsModEnabled. A warned mod's switch opens an owned dialog, and its answer
 * decides whether the file is renamed.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using PriveRex.Linux;
using Page = PriveRex.Linux.Page;

namespace PriveRex.Tests;

public class NewsAndModsTests
{
    /// <summary>
    /// Writes a private instance field by name; a misspelt name fails with a null dereference.
    /// </summary>
    static void Set(MainWindow w, string field, object? v) =>
        typeof(MainWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(w, v);

    static void Open(MainWindow w, Page p) => TestEnv.Call(w, "SetPage", p);

    static T Named<T>(MainWindow w, string name) where T : Control => w.FindControl<T>(name)!;

    /// <summary>
    /// TextBlocks built from inlines have a null Text, so their Run texts are joined instead; all
    /// texts are joined with '|'.
    /// </summary>
    static string Texts(Control root) => string.Join("|", root.GetLogicalDescendants().OfType<TextBlock>()
        .Select(t => t.Text ?? string.Concat(t.Inlines?.OfType<Avalonia.Controls.Documents.Run>().Select(r => r.Text) ?? [])));

    static NewsRun R(string t) => new(t, false, false, false);

    [AvaloniaFact]
    public void NewsShowsEveryBlock()
    {
        var w = new MainWindow(false);
        w.Show();
        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
        Set(w, "_newsMsg", null);
        // One block of each kind, including a paragraph of blanks and an image block with width
        // 900 and the png bytes.
        Set(w, "_news", new NewsPost(1700000000, "s", [
            new("h", "", [R("Head")], null, 0, null),
            new("sh", "", [R("Sub")], null, 0, null),
            new("p", "", [R("Go https://x.org/a now")], null, 0, null),
            new("p", "", [R("  ")], null, 0, null),
            new("ul", "", null, [[R("Dot")]], 0, null),
            new("ol", "", null, [[R("One")], [R("Two")]], 0, null),
            new("hr", "", null, null, 0, null),
            new("img", "center", null, null, 900, png)]));
        Open(w, Page.News);
        var news = Named<StackPanel>(w, "NewsContent");
        string t = Texts(news);
        // Expects the formatted date, each text, a bullet for the ul item and "2." for the second
        // ol item; the hr and the blank paragraph add no asserted text.
        foreach (var s in new[] { NewsClient.FormatDate(1700000000), "Head", "Sub", "Go https://x.org/a now", "•", "Dot", "2.", "Two" })
            Assert.Contains(s, t);
        var img = news.GetLogicalDescendants().OfType<Image>().Single();
        // The image block's width of 900 must come out as 510, centred as its "center" value asks.
        Assert.Equal(510, img.Width);
        Assert.Equal(Avalonia.Layout.HorizontalAlignment.Center, img.HorizontalAlignment);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ModsListAndSwitches()
    {
        string root = Directory.CreateTempSubdirectory("priverex-mods").FullName, profile = Path.Combine(root, "profile");
        string opt = Path.Combine(profile, "BepInEx", "plugins", "Opt.dll"), warned = Path.Combine(profile, "BepInEx", "plugins", "Warn.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(opt)!);
        // Both plugins start switched off, present only as .disabled twins.
        File.WriteAllText(opt + ".disabled", "o");
        File.WriteAllText(warned + ".disabled", "w");
        ManifestFile F(string p) => new(p, 1, "00");
        var m = new Manifest("https://x/", "s:1",
            [F("profile/Req.dll"), F("profile/Hid.dll"), F("profile/BepInEx/plugins/Opt.dll"), F("profile/BepInEx/plugins/Warn.dll")],
            [new("profile/Req.dll", "Required one", "Needed", Required: true),
             new("profile/Hid.dll", "Hidden one", Required: true, Hidden: true),
             new("profile/BepInEx/plugins/Opt.dll", "Optional one", "Extra"),
             new("profile/BepInEx/plugins/Warn.dll", "Warned one", Warning: "Risky")]);
        var u = new Updater(Path.Combine(root, "game"), profile);
        var w = new MainWindow(false);
        w.Show();
        Set(w, "_manifest", m);
        Set(w, "_updater", u);
        Set(w, "_state", UiState.Play);
        Open(w, Page.Mods);
        var list = Named<StackPanel>(w, "ModsList");
        string t = Texts(list);
        // Three mods are named and counted, while the hidden required one appears only in the
        // modsHidden count.
        foreach (var s in new[] { "Required one", "Optional one", "Warned one", L.ModsCount(3), L.F("modsHidden", 1) })
            Assert.Contains(s, t);
        Assert.DoesNotContain("Hidden one", t);

        // The switch is the Border on the right of the row holding the mod's name.
        void Tap(string name)
        {
            // Single fails if two rows contain the name, so mod names here must not contain one
            // another.
            var row = list.Children.OfType<DockPanel>().Single(r => Texts(r).Contains(name));
            TestEnv.Tap(w, row.Children.OfType<Border>().Single());
        }
        Tap("Optional one");
        // Switching an optional mod on renames Opt.dll.disabled to Opt.dll at once, with no
        // dialog.
        Assert.True(File.Exists(opt) && !File.Exists(opt + ".disabled"));
        Assert.True(u.IsModEnabled(m, "profile/BepInEx/plugins/Opt.dll"));

        // The warned mod opens a dialog owned by the window; closing it with false declines, so
        // Warn.dll must stay disabled.
        Tap("Warned one");
        Dispatcher.UIThread.RunJobs();
        var dialog = w.OwnedWindows.Single();
        dialog.Close(false);
        // The delay and the second RunJobs give the window's code after the dialog time to run
        // before the files are checked.
        await Task.Delay(50);
        Dispatcher.UIThread.RunJobs();
        Assert.True(File.Exists(warned + ".disabled") && !File.Exists(warned));
        Assert.False(u.IsModEnabled(m, "profile/BepInEx/plugins/Warn.dll"));
        w.Close();
        Directory.Delete(root, true);
    }
}
