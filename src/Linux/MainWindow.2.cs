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
    private static readonly string SiteUrl = Endpoints.Site + "/";

    private static readonly IBrush Accent = Brush.Parse("#d98c3f");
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

    private static readonly IBrush PingGreen = Brush.Parse("#8cb273");
    private static readonly IBrush PingOrange = Brush.Parse("#b37538");
    private static readonly IBrush PingYellow = Brush.Parse("#bfa33e");
    private static readonly IBrush PingRed = Brush.Parse("#bf645d");

    private void SetState(UiState state)
    {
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
                // Status is refetched on entering Play only when the last fetch is over 20 seconds
                // old. A fetch made 25 seconds ago triggers a refresh; one made 5 seconds ago does
                // not. The call is not awaited.
                if (DateTime.UtcNow - _statusFetchedAt > TimeSpan.FromSeconds(20))
                    RefreshServerStatusAsync();
                break;
            case UiState.Update:
                SetPrimary(L.T("update"), primary: true);
                break;
            case UiState.Updating:
                // Updating shows no label and starts the progress at 0. Later progress values are
                // set outside this switch.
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

        // A caption appears only for Update, GameRunning and Closing; every other state clears it.
        // UpdateStatusRow shows the server row only when the caption is empty, so this also
        // decides whether that row appears in Play.
        SetCaption(state == UiState.Update ? UpdateCaption()
            : state is UiState.GameRunning or UiState.Closing ? L.T("gameRunning") : "", false);
        // Latency is shown only while the game runs. Passing null clears the stored value for
        // every other state.
        ShowPing(state == UiState.GameRunning ? PingAverage() : null);

        // While a remove-all confirmation is pending, its button text is left alone so the prompt
        // survives state changes.
        if (!_confirming)
            SetSecondary(RemoveButton, RemoveText, L.T("removeAll"), Idle);

        UpdateChrome();
        SetSecondary(FolderButton, FolderText, L.T("changeFolder"), Idle);

        // The mods list is redrawn only when that page is open, so it reflects the new state.
        if (_page == Page.Mods)
            RenderModsList();
    }

    /// Latency is rated on a four-tier scale - under 20ms, 20-40ms, 40-90ms, 90+ -
    /// with each tier painted in its own colour.
    private void ShowPing(int? ms)
    {
        _pingMs = ms;
        UpdateChrome();
        // With null, the stored ping is cleared but PingLine is not touched and keeps its previous
        // text.
        if (ms is not { } p) return;

        // Tier bounds are inclusive at the bottom: 20 rates pingGood, 40 pingOk, 90 pingBad, and
        // 19 pingGreat.
        var (key, colour) = p >= 90 ? ("pingBad", PingRed)
            : p >= 40 ? ("pingOk", PingYellow)
            : p >= 20 ? ("pingGood", PingOrange)
            : ("pingGreat", PingGreen);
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
        Caption.IsVisible = text != "";
        UpdateStatusRow();
    }

    private void UpdateStatusRow()
    {
        // The skeleton and the live row need the same conditions, differing only in whether server
        // data exists, so at most one of them is visible.
        StatusSkeleton.IsVisible = _state == UiState.Play && string.IsNullOrEmpty(Caption.Text) && _server == null;
        var live = _state == UiState.Play && string.IsNullOrEmpty(Caption.Text) && _server != null;
        StatusRow.IsVisible = live;
        // The halo class is only ever removed here, whenever the row is hidden or the server is
        // not online.
        if (!live || _server?.State != ServerState.Online) DotHalo.Classes.Set("halo", false);
        if (!live || _server == null) return;

        switch (_server.State)
        {
            case ServerState.Online:
                // The halo takes the same fill as the dot.
                Dot.Fill = DotHalo.Fill = DotOnline;
                DotHalo.IsVisible = true;
                StatusLabel.Text = L.T("serverOnline");
                StatusDetail.Text = L.T("currentOnline");
                StatusCount.Text = _server.Players.ToString();
                StatusCount.IsVisible = true;
                break;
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
        // The timer may not exist yet, so stopping it uses a null check.
        _confirming = false;
        _confirmTimer?.Stop();
        SetSecondary(RemoveButton, RemoveText, L.T("removeAll"), Idle);
    }
}

/// <summary>What the launcher keeps between runs (settings.json).</summary>
public record Settings(string? GameDir, long SeenNewsTs, bool FeedbackPending, int PlayMinutes);

public enum UiState { NotInstalled, Checking, NeedFolder, Play, Update, Updating, Launching, GameRunning, Closing, Retry }

public enum Page { Main, Settings, Mods, News, Feedback, Thanks, Confirm }

public enum FbMode { First, Uninstall }
