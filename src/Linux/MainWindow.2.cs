/*
 * Maps each UI state onto the look of the window and switches which page is visible. SetState is
 * the hub. It records _state, then paints the main button through SetPrimary, sets the caption and
 * ping line, resets the secondary buttons, and finally refreshes the link row and the open mods
 * list. SetCaption feeds UpdateStatusRow, which decides between a placeholder, the live
 * server-status row or nothing. SetPage toggles the page panels, and UpdateChrome derives link
 * visibility from _page and _pingMs. All colours are parsed once into static brushes shared by
 * every window.
 */
using System;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace PriveRex.Linux;

public partial class MainWindow : Window
{
    /// <summary>
    /// Built once, when the type is initialised, from Endpoints.Site with a trailing slash
    /// appended.
    /// </summary>
    private static readonly string SiteUrl = Endpoints.Site + "/";

    private static readonly IBrush Accent = Brush.Parse("#d98c3f");
    /// <summary>
    /// Eight-digit codes are read as #AARRGGBB. This is the Accent colour at low alpha, used as the
    /// empty track behind the progress fill.
    /// </summary>
    private static readonly IBrush AccentDim = Brush.Parse("#24d98c3f");
    private static readonly IBrush AccentText = Brush.Parse("#1a1005");
    private static readonly IBrush Muted = Brush.Parse("#8a8a8a");
    private static readonly IBrush TextBrush = Brush.Parse("#f5f5f5");
    private static readonly IBrush ErrorBrush = Brush.Parse("#e0685f");
    private static readonly IBrush CloseRed = Brush.Parse("#c4574f");
    private static readonly IBrush DotOnline = Brush.Parse("#4caf6d");
    private static readonly IBrush DotOffline = Brush.Parse("#888888");
    private static readonly IBrush RowLine = Brush.Parse("#1f1f1f");
    private static readonly IBrush GroupLine = Brush.Parse("#3a3a3a");
    private static readonly IBrush ToggleOff = Brush.Parse("#2a2a2a");
    private static readonly IBrush LockGreen = Brush.Parse("#a8d98a");
    private static readonly IBrush DotUnreachable = Brush.Parse("#b3aa3333");
    private static readonly IBrush FbLine = Brush.Parse("#2a2a2a");
    private static readonly IBrush FbFocus = Brush.Parse("#8cd98c3f");
    private static readonly IBrush FbBad = Brush.Parse("#cca83a32");
    private static readonly IBrush NewsBodyBrush = Brush.Parse("#d8d8d8");
    private static readonly IBrush NewsRule = Brush.Parse("#3a3a3a");
    private static readonly IBrush NewsLinkBrush = Brush.Parse("#d98c3f");
    private static readonly TimeSpan ToggleDuration = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// ShowPing picks one of these per tier; the orange brush marks the 20–39 ms tier, not the
    /// worst one.
    /// </summary>
    private static readonly IBrush PingGreen = Brush.Parse("#8cb273");
    private static readonly IBrush PingOrange = Brush.Parse("#b37538");
    private static readonly IBrush PingYellow = Brush.Parse("#bfa33e");
    private static readonly IBrush PingRed = Brush.Parse("#bf645d");

    private void SetState(UiState state)
    {
        // Stored first, because UpdateStatusRow (through SetCaption) and Idle (through the
        // SetSecondary calls) read _state further down.
        _state = state;

        switch (state)
        {
            case UiState.NotInstalled:
                SetPrimary(L.T("installLauncher"), primary: true);
                break;
            case UiState.Checking:
                SetPrimary(L.T("checking"), working: true);
                break;
            case UiState.NeedFolder:
                SetPrimary(L.T("pickFolder"), primary: true);
                break;
            case UiState.Play:
                SetPrimary(L.T("play"), primary: true);
                // The server status is refetched only when the last fetch is more than 20 seconds
                // old. For example, returning to Play 5 seconds after a fetch reuses the held
                // result. The call is not awaited, so the state switch finishes without waiting
                // for it.
                if (DateTime.UtcNow - _statusFetchedAt > TimeSpan.FromSeconds(20))
                    RefreshServerStatusAsync();
                break;
            case UiState.Update:
                SetPrimary(L.T("update"), primary: true);
                break;
            case UiState.Updating:
                // Passing a progress value turns the button into the fixed-width track, starting
                // empty; the empty label is hidden in bar mode anyway.
                SetPrimary("", progress: 0, diag: false);
                break;
            case UiState.Launching:
                SetPrimary(L.T("launching"), working: true);
                break;
            case UiState.GameRunning:
                SetPrimary(L.T("closeGame"), primary: true, diag: true);
                break;
            case UiState.Closing:
                SetPrimary(L.T("closing"), working: true, diag: true);
                break;
            case UiState.Retry:
                SetPrimary(L.T("retry"), primary: true);
                break;
        }

        // Every other state clears the caption. An empty caption hides it, which in Play lets the
        // status row show instead.
        SetCaption(state == UiState.Update ? UpdateCaption()
            : state is UiState.GameRunning or UiState.Closing ? L.T("gameRunning") : "", false);
        // Any state but GameRunning passes null, which clears _pingMs so UpdateChrome hides the
        // ping line.
        ShowPing(state == UiState.GameRunning ? PingAverage() : null);

        // While the remove-all confirmation is pending, the button is left alone so a state change
        // does not wipe out the second step.
        if (!_confirming)
            SetSecondary(RemoveButton, RemoveText, L.T("removeAll"), Idle);

        UpdateChrome();
        // The folder button is active only in the Idle states.
        SetSecondary(FolderButton, FolderText, L.T("changeFolder"), Idle);

        // The open mods page is redrawn so it reflects the new state.
        if (_page == Page.Mods)
            RenderModsList();
    }

    /// Latency is rated on a four-tier scale - under 20ms, 20-40ms, 40-90ms, 90+ -
    /// with each tier painted in its own colour.
    private void ShowPing(int? ms)
    {
        // The value is stored and the chrome refreshed before the null check, so a null ping still
        // hides the line.
        _pingMs = ms;
        UpdateChrome();
        if (ms is not { } p) return;

        // Tiers are checked from the top down. For example, 45 ms fails the 90 check, passes the
        // 40 check and gives pingOk in yellow; exactly 20 ms gives pingGood in orange.
        var (key, colour) = p >= 90 ? ("pingBad", PingRed)
            : p >= 40 ? ("pingOk", PingYellow)
            : p >= 20 ? ("pingGood", PingOrange)
            : ("pingGreat", PingGreen);
        // The inlines are replaced wholesale: the localised ping text with the number and a space,
        // then the tier word in its colour.
        PingLine.Inlines = new InlineCollection
        {
            new Run(L.F("ping", p) + " "),
            new Run(L.T(key)) { Foreground = colour }
        };
    }

    private void SetCaption(string text, bool error)
    {
        Caption.Text = text;
        Caption.Foreground = error ? ErrorBrush : Muted;
        // Only a non-empty caption is shown; an empty one lets UpdateStatusRow reveal the status
        // row.
        Caption.IsVisible = text != "";
        UpdateStatusRow();
    }

    private void UpdateStatusRow()
    {
        // The skeleton and the live row need the same conditions, Play with no caption, and differ
        // only in whether server data is held yet, so at most one of them shows.
        StatusSkeleton.IsVisible = _state == UiState.Play && string.IsNullOrEmpty(Caption.Text) && _server == null;
        var live = _state == UiState.Play && string.IsNullOrEmpty(Caption.Text) && _server != null;
        StatusRow.IsVisible = live;
        // The pulsing halo class is cleared whenever the row is hidden or the server is not
        // online.
        if (!live || _server?.State != ServerState.Online) DotHalo.Classes.Set("halo", false);
        if (!live || _server == null) return;

        switch (_server.State)
        {
            case ServerState.Online:
                // The dot and its halo share the green fill.
                Dot.Fill = DotHalo.Fill = DotOnline;
                DotHalo.IsVisible = true;
                StatusLabel.Text = L.T("serverOnline");
                StatusDetail.Text = L.T("currentOnline");
                StatusCount.Text = _server.Players.ToString();
                StatusCount.IsVisible = true;
                break;
            // Unknown is presented as offline with a player count of "0" instead of hiding the
            // count.
            case ServerState.Unknown:
                Dot.Fill = DotOffline;
                DotHalo.IsVisible = false;
                StatusLabel.Text = L.T("serverOffline");
                StatusDetail.Text = L.T("currentOnline");
                StatusCount.Text = "0";
                StatusCount.IsVisible = true;
                break;
            // Any state other than Online or Unknown is shown as unreachable, with no player
            // count.
            default:
                Dot.Fill = DotUnreachable;
                DotHalo.IsVisible = false;
                StatusLabel.Text = L.T("serverUnreachable");
                StatusDetail.Text = L.T("maintenance");
                StatusCount.IsVisible = false;
                break;
        }
    }

    // --- Remove-all confirmation -------------------------------------------

    private void ResetRemoveButton()
    {
        // The timer is stopped through a null check, since one may not have been created. The
        // button is repainted as active only when Idle.
        _confirming = false;
        _confirmTimer?.Stop();
        SetSecondary(RemoveButton, RemoveText, L.T("removeAll"), Idle);
    }

    // --- Buttons and texts ---------------------------------------------------

    /// <summary>
    /// Paints the main button: the accent fill that takes taps, dimmed and without taps while
    /// something runs, a ButtonWidth-wide progress track without a label, and the CloseRed
    /// palette of the close-the-game button.
    /// </summary>
    private void SetPrimary(string label, bool primary = false, bool working = false, double? progress = null, bool diag = false)
    {
        // Passing any progress value, even 0, switches the button into bar mode.
        bool bar = progress is not null;
        // A progress bar never carries the "active" class, so the track takes no taps even when
        // primary is set.
        Primary.Classes.Set("active", primary && !bar);
        Primary.Classes.Set("primary", primary);
        Primary.Classes.Set("busy", working);
        Primary.Classes.Set("closestyle", diag);
        IBrush fill = diag ? CloseRed : Accent;
        // NaN lets the button size to its label; bar mode pins it to ButtonWidth so SetProgress
        // can map a fraction to pixels.
        Primary.Width = bar ? ButtonWidth : double.NaN;
        // For example, Launching (primary false, diag false) gives the accent colour at half
        // opacity.
        Primary.Background = bar ? AccentDim : primary ? fill : Fade(fill, true);
        PrimaryLabel.Text = label;
        PrimaryLabel.IsVisible = !bar;
        // The label is white on the close-red fill, dark on the accent fill, and faded light text
        // when not primary.
        PrimaryLabel.Foreground = primary ? (diag ? Brushes.White : AccentText) : Fade(TextBrush, true);
        PrimaryFill.IsVisible = bar;
        if (progress is { } f) SetProgress(f);
    }

    private void SetProgress(double fraction)
        => PrimaryFill.Width = ButtonWidth * Math.Clamp(fraction, 0, 1);

    /// <summary>
    /// The outlined secondary button. An inactive one is faded and takes no taps; confirm paints
    /// the label in the error colour (the second step of "remove all").
    /// </summary>
    private static void SetSecondary(Border button, StackPanel text, string label, bool active = true, bool confirm = false)
    {
        button.Classes.Set("active", active);
        button.Classes.Set("secondary", true);
        button.Background = Brushes.Transparent;
        // The outline is faded along with the label when inactive.
        button.BorderBrush = Fade(GroupLine, !active);
        SetButtonText(text, label, Fade(confirm ? ErrorBrush : TextBrush, !active), SecondaryTextSize);
    }

    private static void SetSpaced(TextBlock text, string value, string font, double size, FontWeight weight,
        IBrush brush, double letterSpacing, double lineHeight = double.NaN)
    {
        text.Text = value;
        text.FontFamily = new FontFamily(font);
        text.FontSize = size;
        text.FontWeight = weight;
        text.Foreground = brush;
        text.LetterSpacing = letterSpacing;
        // When no line height is given, NaN is passed through unchanged.
        text.LineHeight = lineHeight;
    }

    /// <summary>Puts one centred label into a button's text panel.</summary>
    private static void SetButtonText(StackPanel panel, string label, IBrush brush, double size)
    {
        panel.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        panel.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        // The panel is cleared first so repeated calls replace the label instead of stacking new
        // ones.
        panel.Children.Clear();
        panel.Children.Add(new TextBlock
        {
            Text = label, Foreground = brush, FontSize = size, FontFamily = new FontFamily(UiFont),
            TextAlignment = TextAlignment.Center,
        });
    }

    /// <summary>
    /// Reads the same "active" class that SetPrimary and SetSecondary toggle.
    /// </summary>
    private static bool IsButtonActive(Border button) => button.Classes.Contains("active");

    /// <summary>The same colour at half its opacity while busy.</summary>
    private static IBrush Fade(IBrush brush, bool busy)
        => busy && brush is ISolidColorBrush s ? new SolidColorBrush(s.Color, s.Opacity * 0.5) : brush;

    // --- Pages -----------------------------------------------------------------

    /// <summary>Nothing runs: the states in which the player may change things.</summary>
    private bool Idle => _state is UiState.NotInstalled or UiState.NeedFolder or UiState.Play
        or UiState.Update or UiState.Retry;

    /// <summary>
    /// The main page (and the news popup over it) shows its links, every other page the way
    /// back; the ping line shows only while a ping is held on the main page.
    /// </summary>
    private void UpdateChrome()
    {
        // News counts as the main page, because it is drawn as a popup over it.
        bool main = _page is Page.Main or Page.News;
        // The ping line needs both the main page and a held ping value.
        PingLine.IsVisible = main && _pingMs is not null;
        SettingsLink.IsVisible = ModsLink.IsVisible = NewsLink.IsVisible = main;
        SiteLink.IsVisible = StatsLink.IsVisible = main;
        BackLink.IsVisible = !main;
    }

    private void SetPage(Page page)
    {
        // Leaving the news popup counts as having seen the post.
        if (_page == Page.News && page != Page.News) MarkNewsSeen();
        // Set before UpdateChrome runs, since that method reads _page.
        _page = page;
        // The news is a popup: the main page stays under it.
        MainPage.IsVisible = page is Page.Main or Page.News;
        SettingsPage.IsVisible = page == Page.Settings;
        ModsPage.IsVisible = page == Page.Mods;
        // The main page stays visible under the news popup.
        NewsPage.IsVisible = page == Page.News;
        // Called on every page change, before the news or mods content is rendered.
        ApplyFeedbackPage();
        if (page == Page.News) RenderNews();
        if (page == Page.Mods) RenderModsList();
        UpdateChrome();
    }
}

/// <summary>What the launcher keeps between runs (settings.json).</summary>
public record Settings(string? GameDir, long SeenNewsTs, bool FeedbackPending, int PlayMinutes);

/// <summary>
/// Idle treats NotInstalled, NeedFolder, Play, Update and Retry as the states in which the player
/// may change things.
/// </summary>
public enum UiState { NotInstalled, Checking, NeedFolder, Play, Update, Updating, Launching, GameRunning, Closing, Retry }

/// <summary>
/// Main and News both count as the main page for chrome and page visibility.
/// </summary>
public enum Page { Main, Settings, Mods, News, Feedback, Thanks, Confirm }

public enum FbMode { First, Uninstall }
