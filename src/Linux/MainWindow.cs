/*
 * Runs the launcher's main window. The constructor loads the JSON settings, looks for the game
 * folder and wires every tap handler. Once the window opens, it either hands off to the installed
 * copy and quits, or starts the animated fire, the background cleanups, polling, the news fetch
 * and the check. A single `_page` value drives the main, settings, mods, news and feedback
 * screens. `_settings` is replaced as a whole record and written back through `SaveSettings`.
 * `_running` goes false on close so that async work which resumes late leaves the UI alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace PriveRex.Linux;

public partial class MainWindow : Window
{
    private readonly Queue<int> _pingRecent = new();
    /// <summary>
    /// Time of the last ping sample; `MinValue` means none has been taken yet.
    /// </summary>
    private DateTime _pingLast = DateTime.MinValue;
    private readonly string _settingsPath = Path.Combine(Platform.AppDir(), "settings.json");
    private UiState _state = UiState.Checking;
    private DateTime _statusFetchedAt = DateTime.MinValue;
    /// <summary>
    /// Cleared by `Closing` and `QuitSoon`; async handlers check it after an await before they
    /// touch controls.
    /// </summary>
    private bool _running = true;
    private readonly Stopwatch _fireClock = new();
    /// <summary>
    /// Clock time in seconds of the last rendered fire frame. Starting at -1 lets the very first
    /// tick pass the frame-rate throttle: at t≈0 the gap is about 1 s, which exceeds any frame
    /// interval.
    /// </summary>
    private double _fireLast = -1;
    /// <summary>
    /// Holds the startup news task; it starts as a completed task, so awaiting it before the window
    /// opens returns at once.
    /// </summary>
    private Task _startupNews = Task.CompletedTask;
    /// <summary>
    /// Bitmaps decoded for the current news rendering; `RenderNews` disposes them before it builds
    /// the next one.
    /// </summary>
    private readonly List<Bitmap> _newsBitmaps = new();

    public MainWindow(bool afterUpdate)
    {
        _afterUpdate = afterUpdate;
        InitializeComponent();
        InitFire();

        // A missing or unreadable settings file yields null, which counts as a first run and falls
        // back to default settings.
        var loaded = LoadSettings();
        bool firstRun = loaded is null;
        _settings = loaded ?? new Settings(null, 0, true, 0);
        // A stored folder that no longer passes `IsValheimDir` is replaced by a fresh search; if
        // the search finds nothing, the old value (possibly null) is kept.
        if (_settings.GameDir is null || !SteamLocator.IsValheimDir(_settings.GameDir))
            _settings = _settings with { GameDir = SteamLocator.FindValheim() ?? _settings.GameDir };

        SetSpaced(Logo, "vala", LogoFont, 72, FontWeight.Normal, Accent, 3.6, 76);
        SetSpaced(Subtitle, "CLASSIC VALHEIM SERVER", UiFont, 14, FontWeight.Normal, Muted, 3.36);
        SetSpaced(FolderLabel, L.T("folderLabel").ToUpperInvariant(), UiFont, 12, FontWeight.Normal, Muted, 2.88);
        SetSecondary(FolderButton, FolderText, L.T("changeFolder"));
        ResetRemoveButton();
        // Each button handler first checks `IsButtonActive`, so a button styled as inactive or
        // busy ignores taps instead of starting its action twice.
        Primary.Tapped += async (_, _) => { if (IsButtonActive(Primary)) await OnPrimaryClick(); };
        RemoveButton.Tapped += async (_, _) => { if (IsButtonActive(RemoveButton)) await OnRemoveClick(); };
        FolderButton.Tapped += async (_, _) => { if (IsButtonActive(FolderButton)) await OnChangeFolderClick(); };

        SetSecondary(OpenFolderButton, OpenFolderText, L.T("openLauncherFolder"));
        SetSpaced(ModsTitle, L.T("mods").ToUpperInvariant(), UiFont, 14, FontWeight.Normal, TextBrush, 3.36);
        ModsHint.Text = L.T("modsHint");
        InitNews();
        FitSkeleton();
        InitFeedback();
        SettingsLink.Tapped += (_, _) => SetPage(Page.Settings);
        ModsLink.Tapped += (_, _) => SetPage(Page.Mods);
        OpenFolderButton.Tapped += (_, _) => OpenUrl(Platform.AppDir());
        // Back from the feedback screen returns to Settings, where it was reached from; from any
        // other page it returns to Main.
        BackLink.Tapped += (_, _) => SetPage(_page == Page.Feedback ? Page.Settings : Page.Main);
        SiteLink.Tapped += (_, _) => OpenUrl(SiteUrl);
        StatsLink.Tapped += (_, _) => OpenUrl(Endpoints.Site + "/stats/me");
        Opened += async (_, _) => await OnOpened();
        Closing += (_, _) =>
        {
            // News counts as seen only if the popup is still open at close and the window is not
            // closing for a restart.
            if (_page == Page.News && !_restarting) MarkNewsSeen();
            StopFire();
            _running = false;
        };

        UpdateFolderText();
        // A first run writes the defaults straight away, subject to the same persistence gate as
        // every save.
        if (firstRun) SaveSettings();
        SetState(UiState.Checking);
    }

    /// <summary>
    /// Sizes the skeleton placeholders to the measured width of the labels
    /// they stand in for.
    /// </summary>
    private void FitSkeleton()
    {
        // Measures a throwaway `TextBlock` with the label's font and size. The width is rounded up
        // so the placeholder is never narrower than the real text.
        double Width(string text, FontWeight weight)
        {
            var tb = new TextBlock { Text = text, FontSize = 13, FontWeight = weight, FontFamily = new FontFamily(UiFont) };
            tb.Measure(Size.Infinity);
            return Math.Ceiling(tb.DesiredSize.Width);
        }
        SkelLabel.Width = Width(L.T("serverOnline"), FontWeight.Normal);
        SkelDetail.Width = Width(L.T("currentOnline"), FontWeight.Normal);
        // The count placeholder is sized to a single semibold digit.
        SkelCount.Width = Width("0", FontWeight.SemiBold);
    }

    private async Task OnOpened()
    {
        RenderBackdrop();
        LayoutFire();
        // When an installed copy exists and this process is not it, or it runs from the bootstrap,
        // the installed copy is prepared and started and this window quits. Any exception falls
        // through, and this copy simply runs on.
        if (Installer.IsInstalled && (!Installer.RunningFromInstalled || Installer.RunningFromBootstrap))
        {
            try
            {
                Installer.PrepareRuntime(Installer.InstalledAppImage);
                Installer.StartInstalled();
                QuitSoon();
                return;
            }
            catch { }
        }
        StartFire();
        // Cleanups run in the background without being awaited; the stale runtime cleanup waits 10
        // seconds first.
        _ = Task.Run(SelfUpdate.CleanupLeftovers);
        _ = Task.Run(Installer.CleanupLegacyAppImage);
        _ = Task.Run(async () => { await Task.Delay(10_000); Installer.CleanupStaleRuntime(); });
        if (Installer.IsInstalled)
        {
            // The icon bytes are read here before handing off; only the desktop entry refresh runs
            // on the pool thread.
            byte[] icon = LoadIcon();
            _ = Task.Run(() => Installer.RefreshDesktopEntry(icon));
        }
        // Polling and the news fetch are started without awaiting them, so they run alongside the
        // update check that the handler does await.
        PollServerAsync();
        PollPingAsync();
        _startupNews = ShowNewsOnStartupAsync();
        await CheckAsync();
    }

    private void QuitSoon()
    {
        // `_running` is cleared before the close is posted, so continuations that resume in
        // between see it and stop.
        _running = false;
        // Posting at Background priority lets pending UI work finish before the window closes.
        Dispatcher.UIThread.Post(Close, DispatcherPriority.Background);
    }

    private static byte[] LoadIcon()
    {
        // Copies the embedded PNG asset into a byte array so it can be handed to a background
        // task.
        using var s = AssetLoader.Open(new Uri("avares://PriveRex/Assets/icon.png"));
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    // --- Settings ---------------------------------------------------------

    private Settings? LoadSettings()
    {
        // Any read or parse failure, such as a missing file or malformed JSON, returns null; the
        // constructor treats that as a first run.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(_settingsPath)); }
        catch { return null; }
    }

    private void SaveSettings()
    {
        try
        {
            // Settings are written only when the launcher is installed, in debug builds, or when
            // LANDETO_INSTANCE is set. Otherwise nothing reaches disk.
            if (!PersistState) return;
            Directory.CreateDirectory(Platform.AppDir());
            // Write errors are swallowed; settings then live only in memory for this session.
            File.WriteAllText(_settingsPath, JsonSerializer.Serialize(_settings));
        }
        catch { }
    }

    // --- Feedback ---------------------------------------------------------

    private void InitFeedback()
    {
        SetFbPrimary(FbSend, FbSendText, L.T("fbSend"), false);
        SetSecondaryFb(FbSkip, FbSkipText, L.T("fbSkip"));
        SetFbPrimary(ConfSend, ConfSendText, L.T("fbDelete"), closeStyle: true);
        SetSecondaryFb(ConfSkip, ConfSkipText, L.T("fbChanged"));
        ThanksTitle.Text = L.T("fbThanks");
        ThanksSub.Text = L.T("fbThanksSub");
        ConfTitle.Text = L.T("fbConfirmTitle");
        ConfSub.Text = L.T("fbConfirmSub");
        FbDisc.Text = L.T("fbDiscord");

        FbInput.TextChanged += (_, _) =>
        {
            // Every edit updates the "n / 1000" counter and clears the empty-text error along with
            // its red border.
            FbCount.Text = (FbInput.Text?.Length ?? 0) + " / 1000";
            _fbEmptyError = false;
            FbError.Text = "";
            UpdateFbBorder();
        };
        FbInput.GotFocus += (_, _) => UpdateFbBorder();
        FbInput.LostFocus += (_, _) => UpdateFbBorder();
        // Tapping anywhere in the box's border focuses the text input.
        FbBox.Tapped += (_, _) => FbInput.Focus();

        FbSend.Tapped += async (_, _) => { if (IsButtonActive(FbSend)) await OnFbSendClick(); };
        FbSkip.Tapped += async (_, _) => { if (IsButtonActive(FbSkip)) await OnFbSkipClick(); };
        ConfSend.Tapped += async (_, _) => { if (IsButtonActive(ConfSend)) await DoUninstallAsync(); };
        ConfSkip.Tapped += (_, _) => { if (IsButtonActive(ConfSkip)) SetPage(Page.Main); };
    }

    /// <summary>
    /// The border colour follows a precedence: the error red wins over the focus colour, which wins
    /// over the idle line.
    /// </summary>
    private void UpdateFbBorder()
        => FbBox.BorderBrush = _fbEmptyError ? FbBad : FbInput.IsFocused ? FbFocus : FbLine;

    /// <summary>
    /// Sets one of the two primary button styles on a bare border: the red
    /// «Delete» style of the feedback screen or the accent style. The "busy"
    /// state fades the same hue.
    /// </summary>
    private static void SetFbPrimary(Border b, StackPanel text, string label,
        bool closeStyle, bool active = true, bool busy = false)
    {
        // The style classes drive styling and hit gating. Background and label colour are also set
        // directly, faded when busy.
        b.Classes.Set("active", active);
        b.Classes.Set("busy", busy);
        b.Classes.Set("closestyle", closeStyle);
        b.Background = Fade(closeStyle ? CloseRed : Accent, busy);
        SetButtonText(text, label, Fade(closeStyle ? Brushes.White : AccentText, busy), 14);
    }

    /// <summary>The subdued secondary style of the feedback screens.</summary>
    private static void SetSecondaryFb(Border b, StackPanel text, string label, bool active = true)
        => SetSecondary(b, text, label, active);

    /// <summary>
    /// Shows the active feedback screen. The «Skip» button is the subdued
    /// secondary button, and the red «Delete» button on the uninstall screen.
    /// </summary>
    private void ApplyFeedbackPage()
    {
        FeedbackPage.IsVisible = _page == Page.Feedback;
        ThanksPage.IsVisible = _page == Page.Thanks;
        ConfirmPage.IsVisible = _page == Page.Confirm;
        // Every switch between pages resets the busy flag and any error shown, so a previous
        // attempt leaves nothing behind.
        _fbBusy = false;
        _fbEmptyError = false;
        FbError.Text = "";
        if (_page == Page.Confirm)
        {
            // The confirm buttons are restyled each time, which undoes the inactive state that
            // `DoUninstallAsync` may have left on them.
            SetFbPrimary(ConfSend, ConfSendText, L.T("fbDelete"), closeStyle: true);
            SetSecondaryFb(ConfSkip, ConfSkipText, L.T("fbChanged"));
        }
        if (_page != Page.Feedback) return;
        bool uninstall = _fbMode == FbMode.Uninstall;
        FbTitle.Text = L.T(uninstall ? "fbTitleUninstall" : "fbTitleFirst");
        FbSub.Text = L.T(uninstall ? "fbSubUninstall" : "fbSubFirst");
        FbInput.PlaceholderText = L.T(uninstall ? "fbHintUninstall" : "fbHintFirst");
        SetFbPrimary(FbSend, FbSendText, L.T("fbSend"), false);
        // In uninstall mode, «Skip» becomes the red delete button; otherwise it stays the subdued
        // secondary button.
        if (uninstall)
            SetFbPrimary(FbSkip, FbSkipText, L.T("fbDelete"), closeStyle: true);
        else
            SetSecondaryFb(FbSkip, FbSkipText, L.T("fbSkip"));
        // The classes, corner radius and background are forced here so a switch between modes
        // fully replaces the other mode's look.
        FbSkip.Classes.Set("primary", uninstall);
        FbSkip.Classes.Set("closestyle", uninstall);
        FbSkip.Classes.Set("secondary", !uninstall);
        FbSkip.CornerRadius = new CornerRadius(12);
        FbSkip.Background = uninstall ? CloseRed : Brushes.Transparent;
        UpdateFbBorder();
    }

    private void ShowFeedback(FbMode mode)
    {
        _fbMode = mode;
        // Clears any earlier text so each feedback round starts empty.
        FbInput.Text = "";
        SetPage(Page.Feedback);
    }

    /// <summary>
    /// Banks this launch's playtime and, after at least 3 minutes of play,
    /// asks once per install how things are going.
    /// </summary>
    private void MaybeAskFeedback(TimeSpan played)
    {
        // Asks only while feedback is still pending, after at least 3 minutes of play, in the Play
        // state. Example: 2.6 minutes played adds `Round(2.6)`=3 to `PlayMinutes` but does not
        // ask, since 2.6 < 3.
        bool ask = _settings.FeedbackPending && played >= TimeSpan.FromMinutes(3) && _state == UiState.Play;
        _settings = _settings with
        {
            PlayMinutes = _settings.PlayMinutes + Math.Max(0, (int)Math.Round(played.TotalMinutes)),
            FeedbackPending = _settings.FeedbackPending && !ask,
        };
        SaveSettings();
        if (ask) ShowFeedback(FbMode.First);
    }

    private void SetFbBusy(bool busy)
    {
        _fbBusy = busy;
        SetFbPrimary(FbSend, FbSendText, L.T("fbSend"), false, active: !busy, busy: busy);
        // «Skip» is disabled while a send is in flight, so no other action can start during it.
        FbSkip.Classes.Set("active", !busy);
    }

    private async Task OnFbSendClick()
    {
        if (_fbBusy) return;
        // Text is trimmed, so input of blanks only counts as empty and is rejected with the empty
        // error.
        string text = (FbInput.Text ?? "").Trim();
        if (text.Length == 0)
        {
            _fbEmptyError = true;
            FbError.Text = L.T("fbEmpty");
            UpdateFbBorder();
            return;
        }
        FbError.Text = "";
        SetFbBusy(true);
        bool sent = await SendFeedbackAsync(text);
        // The window may have closed during the send; in that case nothing more is touched.
        if (!_running) return;
        SetFbBusy(false);
        if (!sent)
        {
            FbError.Text = L.T("fbFailed");
            return;
        }
        // In uninstall mode, a successful send leads to the final delete confirmation instead of
        // the thanks screen.
        if (_fbMode == FbMode.Uninstall)
        {
            SetPage(Page.Confirm);
            return;
        }
        SetPage(Page.Thanks);
        // Thanks stays for 2 s and then returns to Main, unless the user has already left that
        // page.
        await Task.Delay(2000);
        if (_running && _page == Page.Thanks) SetPage(Page.Main);
    }

    private async Task OnFbSkipClick()
    {
        if (_fbBusy) return;
        if (_fbMode == FbMode.Uninstall)
            await DoUninstallAsync();
        else
            SetPage(Page.Main);
    }

    private async Task<bool> SendFeedbackAsync(string text)
    {
        try
        {
            // The JSON body carries the text, the mode ("uninstall" or "first"), the OS and the
            // banked play minutes. The request is cancelled after 10 s, and any exception,
            // including that timeout, reports failure.
            string body = JsonSerializer.Serialize(new { text, type = _fbMode == FbMode.Uninstall ? "uninstall" : "first", os = "linux", playMin = _settings.PlayMinutes });
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Net.Http.PostAsync(Endpoints.SiteBase + "/stats/api/feedback", content, cts.Token);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// "Uninstall now" on the feedback screens: disables both buttons and
    /// removes everything.
    /// </summary>
    private async Task DoUninstallAsync()
    {
        // The busy flag guards against a second uninstall; both delete buttons are marked inactive
        // for its duration.
        if (_fbBusy) return;
        _fbBusy = true;
        ConfSend.Classes.Set("active", false);
        FbSkip.Classes.Set("active", false);
        try
        {
            _fireStampOff = true; // the cache is ours to delete now
            // The uninstall runs off the UI thread; on success the window quits.
            await Task.Run(() => Installer.Uninstall(fromLauncher: true));
            QuitSoon();
        }
        catch (Exception ex)
        {
            // On failure, the busy flag is released and the error is shown in the remove caption
            // on the Settings page.
            _fbBusy = false;
            SetPage(Page.Settings);
            RemoveCaption.Text = L.F("removeFailed", Friendly(ex));
        }
    }

    // --- Animated background ----------------------------------------------

    private static string FireStampPath => Path.Combine(Platform.CacheDir(), "fire.stamp");
    private static bool PersistState => Installer.IsInstalled || Endpoints.IsDebug ||
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LANDETO_INSTANCE"));

    /// <summary>
    /// Lays the dark vignette between the fire and the content, over the whole window: darkest
    /// behind the centred content, so the text stays readable over the fire.
    /// </summary>
    private void RenderBackdrop()
    {
        // The gradient radius is 70% of the window. Alpha falls from 230 at the centre to 150 at
        // 60% and 40 at the edge.
        var radius = new RelativeScalar(0.7, RelativeUnit.Relative);
        Backdrop.Width = ClientSize.Width;
        Backdrop.Height = ClientSize.Height;
        Backdrop.Background = new RadialGradientBrush
        {
            RadiusX = radius, RadiusY = radius,
            GradientStops =
            {
                new GradientStop(Color.FromArgb(230, 0, 0, 0), 0),
                new GradientStop(Color.FromArgb(150, 0, 0, 0), 0.6),
                new GradientStop(Color.FromArgb(40, 0, 0, 0), 1),
            },
        };
    }

    /// <summary>
    /// The fire state is seeded from the stamp file, so reopening soon after
    /// a close starts hot; an unlit fire falls back to a black background.
    /// </summary>
    private void InitFire()
    {
        // The effect is told whether the stamp file is recent; that decides whether it starts lit.
        _fire = new FireFx(FireStamp.IsFresh(FireStampPath, DateTimeOffset.UtcNow));
        if (!_fire.Lit)
            Background = Brushes.Black;
    }

    /// <summary>
    /// Sizes the effect to the window at the monitor's scale and keeps a
    /// persistent full-size bitmap that each frame's pixels are copied into.
    /// </summary>
    private void LayoutFire()
    {
        if (_fire == null) return;
        // The buffer is in physical pixels: an 800×600 client at scaling 1.5 gives 1200×900.
        // `Math.Max` keeps a minimized or collapsed window from producing a zero size.
        double s = RenderScaling;
        int w = Math.Max(1, (int)(ClientSize.Width * s));
        int h = Math.Max(1, (int)(ClientSize.Height * s));
        _fire.Resize(w, h, (float)s);
        // The bitmap uses the effect's own buffer size, which may differ from w×h, so the row copy
        // in `RenderFire` matches it exactly.
        _fireBmp = new WriteableBitmap(
            new PixelSize(_fire.BufW, _fire.BufH), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        FireImage.Source = _fireBmp;
        // A frame is drawn at once so the new bitmap is not blank. Before `StartFire` has run,
        // time 0 is used.
        RenderFire(_fireClock.IsRunning ? _fireClock.Elapsed.TotalSeconds : 0);
    }

    private void StartFire()
    {
        _fireClock.Restart();
        // With `_stampLast` reset, the first stamp refresh comes once the restarted clock passes
        // 60 s.
        _stampLast = 0;
        // The timer ticks at 60 Hz; `TickFire` then thins that down to the actual frame rate.
        _fireTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(1000.0 / 60), DispatcherPriority.Render,
            (_, _) => TickFire());
        _fireTimer.Start();
    }

    /// <summary>
    /// Refreshes the stamp once a minute and renders a frame at the active or
    /// inactive frame rate; a minimized window, or an inactive one while the
    /// game runs, renders nothing.
    /// </summary>
    private void TickFire()
    {
        double t = _fireClock.Elapsed.TotalSeconds;
        // The stamp is refreshed before the minimized check, so it stays current while the window
        // is minimized. After uninstall starts, it stays off.
        if (t - _stampLast > 60 && !_fireStampOff)
        {
            _stampLast = t;
            FireStamp.Touch(FireStampPath, DateTimeOffset.UtcNow);
        }
        if (WindowState == WindowState.Minimized) return;
        bool active = IsActive;
        if (!active && _state is UiState.Launching or UiState.GameRunning or UiState.Closing) return;
        // Renders only once a full frame interval has passed. The 2 ms slack lets a 60 Hz tick
        // that arrives slightly early still count, instead of skipping a whole frame.
        if (t - _fireLast < 1.0 / (active ? FireFpsActive : FireFpsInactive) - 0.002) return;
        _fireLast = t;
        RenderFire(t);
    }

    private void RenderFire(double t)
    {
        if (_fire == null || _fireBmp == null) return;
        _fire.Render(t);
        using (var fb = _fireBmp.Lock())
        {
            // The buffer is 4 bytes per pixel (BGRA). Rows are copied one by one because the
            // locked bitmap's `RowBytes` may be wider than the source stride.
            int stride = _fire.BufW * 4;
            for (int row = 0; row < _fire.BufH; row++)
                Marshal.Copy(_fire.Pixels, row * stride, fb.Address + row * fb.RowBytes, stride);
        }
        // Invalidating the image makes Avalonia redraw the bitmap whose pixels changed in place.
        FireImage.InvalidateVisual();
    }

    private void StopFire()
    {
        _fireTimer?.Stop();

        // The stamp is written on close only if the fire ran for more than 2 s and uninstall has
        // not turned stamping off.
        if (!_fireStampOff && _fireClock.IsRunning && _fireClock.Elapsed.TotalSeconds > 2)
            FireStamp.Touch(FireStampPath, DateTimeOffset.UtcNow);
    }

    // --- News popup -------------------------------------------------------

    /// <summary>
    /// Sets up the news title and the popup opened by tapping the news link.
    /// </summary>
    private void InitNews()
    {
        SetSpaced(NewsTitle, L.T("newsTitle").ToUpperInvariant(), UiFont, 14, FontWeight.Bold, Muted, 3.36);
        SetButtonText(NewsOkText, L.T("gotIt"), AccentText, 13);

        // The popup opens without awaiting the fetch.
        NewsLink.Tapped += (_, _) => OpenNewsAsync();
        NewsOk.Tapped += (_, _) => SetPage(Page.Main);
    }

    /// <summary>
    /// Pops the news open on its own at startup whenever the post is newer
    /// than the last one this installation saw.
    /// </summary>
    private async Task ShowNewsOnStartupAsync()
    {
        await RefreshNewsAsync();
        // The popup opens only if the post is newer than the last one seen and the user is still
        // on the main page, so it never covers another screen.
        if (_news is not null && _news.Ts > _settings.SeenNewsTs && _page == Page.Main)
            SetPage(Page.News);
    }

    /// <summary>
    /// Shows the popup straight away, with a "Loading…" placeholder while no
    /// post is known yet, and refreshes it.
    /// </summary>
    private async Task OpenNewsAsync()
    {
        // The loading text appears only when no post is cached; otherwise the cached post shows
        // while it refreshes.
        if (_news is null) _newsMsg = L.T("newsLoading");
        SetPage(Page.News);
        await RefreshNewsAsync();
    }

    private void MarkNewsSeen()
    {
        // `SeenNewsTs` only moves forward, and it is saved only when it changes.
        if (_news is null || _news.Ts <= _settings.SeenNewsTs) return;
        _settings = _settings with { SeenNewsTs = _news.Ts };
        SaveSettings();
    }

    /// <summary>
    /// Fetches the post while the popup is on screen and renders it only
    /// when it changed; a failed fetch keeps whatever is already shown.
    /// </summary>
    private async Task RefreshNewsAsync()
    {
        // While a fetch is running, another call returns at once without fetching or rendering.
        if (_newsBusy) return;
        _newsBusy = true;
        bool changed = false;
        try
        {
            NewsPost? fresh = await NewsClient.FetchAsync();
            // Counts as changed when nothing was cached, when the fetch found no post, or when the
            // timestamp or summary differ. A null result also clears `_news`, and the "no news"
            // message is shown.
            changed = _news is null || fresh is null || fresh.Ts != _news.Ts || fresh.Summary != _news.Summary;
            if (changed) _news = fresh;
            _newsMsg = fresh is null ? L.T("noNews") : null;
        }
        catch
        {
            // A failed fetch leaves a cached post untouched. With nothing cached, the failure
            // message is shown instead.
            if (_news is null) { _newsMsg = L.T("newsFailed"); changed = true; }
        }
        finally { _newsBusy = false; }
        // Rendering happens only while the popup is visible; otherwise the data waits for the next
        // opening.
        if (_page == Page.News && changed) RenderNews();
    }

    /// <summary>
    /// Fills the popup with the post, or with the loading / none / failed
    /// message alone; the bitmaps of the previous rendering are disposed.
    /// </summary>
    private void RenderNews()
    {
        // The old controls are cleared and the old bitmaps disposed before anything new is built,
        // so decoded images do not pile up across refreshes.
        NewsContent.Children.Clear();
        foreach (Bitmap old in _newsBitmaps) old.Dispose();
        _newsBitmaps.Clear();
        void Add(Control c, double gap = 10) { c.Margin = new Thickness(0, 0, 0, gap); NewsContent.Children.Add(c); }
        TextBlock Plain(string text, IBrush brush) => new()
        {
            Text = text, FontFamily = new FontFamily(UiFont), FontSize = 13, Foreground = brush, TextWrapping = TextWrapping.Wrap,
        };
        // A status message takes precedence over any post and is shown alone.
        if (_newsMsg is not null || _news is null)
        {
            Add(Plain(_newsMsg ?? "", Muted));
            return;
        }
        Add(Plain(NewsClient.FormatDate(_news.Ts), Muted), 14);
        foreach (NewsBlock b in _news.Blocks)
        {
            // A block without runs is treated as empty, not null.
            List<NewsRun> runs = b.Runs ?? new();
            switch (b.Type)
            {
                case "h": Add(NewsText(runs, 20, true, TextBrush, b.Align)); break;
                case "sh": Add(NewsText(runs, 16, true, TextBrush, b.Align)); break;
                case "p":
                    // A paragraph of blanks only would leave an empty gap.
                    if (HasText(runs)) Add(NewsText(runs, 14, false, NewsBodyBrush, b.Align));
                    break;
                case "ul":
                case "ol":
                    var list = new StackPanel { Spacing = 4 };
                    // `n` numbers ordered items 1., 2., …; bulleted lists show "•" instead.
                    int n = 0;
                    foreach (List<NewsRun> item in b.Items ?? new())
                    {
                        n++;
                        var row = new DockPanel();
                        var mark = new TextBlock
                        {
                            Text = b.Type == "ul" ? "•" : n + ".", FontFamily = new FontFamily(UiFont), FontSize = 14,
                            LineHeight = 21, Foreground = NewsBodyBrush, MinWidth = 22,
                        };
                        DockPanel.SetDock(mark, Dock.Left);
                        row.Children.Add(mark);
                        row.Children.Add(NewsText(item, 14, false, NewsBodyBrush, ""));
                        list.Children.Add(row);
                    }
                    Add(list);
                    break;
                case "hr": Add(new Border { Height = 1, Background = NewsRule }, 12); break;
                case "img":
                    if (b.Image is null) break;
                    // The image bytes are decoded here, and the bitmap is kept for disposal at the
                    // next render.
                    var bmp = new Bitmap(new MemoryStream(b.Image));
                    _newsBitmaps.Add(bmp);
                    // The post's width (or the full content width) is capped at the content width;
                    // the height follows the picture's proportions.
                    Add(new Image
                    {
                        Source = bmp, Stretch = Stretch.Uniform,
                        Width = Math.Min(b.Width > 0 ? b.Width : NewsContentWidth, NewsContentWidth),
                        HorizontalAlignment = b.Align == "center" ? HorizontalAlignment.Center
                            : b.Align == "right" ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    });
                    break;
            }
        }
    }

    private static TextDecorationCollection? Decorations(bool underline, bool strike)
    {
        if (!underline && !strike) return null;
        var d = new TextDecorationCollection();
        if (underline) d.Add(new TextDecoration { Location = TextDecorationLocation.Underline });
        if (strike) d.Add(new TextDecoration { Location = TextDecorationLocation.Strikethrough });
        return d;
    }

    private static string? LinkAt(TextBlock tb, List<System.ValueTuple<int, int, string>> links, Avalonia.Point point)
    {
        // The hit test maps the pointer to a character index. Link ranges are half-open, so index
        // b already belongs to the following text.
        var hit = tb.TextLayout.HitTestPoint(point);
        if (!hit.IsInside) return null;
        foreach ((int a, int b, string u) in links)
            if (hit.TextPosition >= a && hit.TextPosition < b) return u;
        return null;
    }

    private static void AttachLinks(TextBlock tb, List<System.ValueTuple<int, int, string>> links)
    {
        // The cursor becomes a hand only while it is over a link's characters.
        tb.PointerMoved += (_, e) => tb.Cursor = LinkAt(tb, links, e.GetPosition(tb)) != null
            ? new Cursor(StandardCursorType.Hand) : null;
        tb.PointerPressed += (_, e) =>
        {
            // Only a left-button press opens a link.
            if (!e.GetCurrentPoint(tb).Properties.IsLeftButtonPressed) return;
            string? url = LinkAt(tb, links, e.GetPosition(tb));
            if (url != null) OpenUrl(url);
        };
    }

    private static TextBlock NewsText(IEnumerable<NewsRun> runs, double size, bool bold, IBrush brush, string align)
    {
        var tb = new TextBlock
        {
            FontFamily = new FontFamily(UiFont), FontSize = size, LineHeight = size * 1.5, Foreground = brush,
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, TextWrapping = TextWrapping.Wrap,
            TextAlignment = align == "center" ? TextAlignment.Center : align == "right" ? TextAlignment.Right : TextAlignment.Left,
        };
        var inlines = new Avalonia.Controls.Documents.InlineCollection();
        var links = new List<System.ValueTuple<int, int, string>>();
        int pos = 0;
        foreach (NewsRun r in runs)
        {
            // Carriage returns are dropped and text is split on line feeds. Each break adds a "\n"
            // run and advances `pos` by one, so link offsets line up with the block's text.
            // Example: "ab\ncd" gives positions 0–2, then 2 for "\n", then 3–5.
            string[] lines = r.Text.Replace("\r", "").Split('\n');
            for (int li = 0; li < lines.Length; li++)
            {
                if (li > 0) { inlines.Add(new Avalonia.Controls.Documents.Run("\n")); pos++; }
                // An empty line still gets its line break from the step above but adds no run of
                // its own.
                if (lines[li].Length == 0) continue;
                // `NewsLinks.Split` returns each part of the line paired with a URL or null.
                foreach ((string part, string? url) in NewsLinks.Split(lines[li]))
                {
                    var run = new Avalonia.Controls.Documents.Run(part);
                    if (r.Bold) run.FontWeight = FontWeight.Bold;
                    // Link parts are always underlined, whatever the run's own underline flag.
                    var d = Decorations(r.Under || url != null, r.Strike);
                    if (d != null) run.TextDecorations = d;
                    if (url != null)
                    {
                        run.Foreground = NewsLinkBrush;
                        links.Add((pos, pos + part.Length, url));
                    }
                    pos += part.Length;
                    inlines.Add(run);
                }
            }
        }
        // Pointer handlers are attached only when the block contains at least one link.
        if (links.Count > 0) AttachLinks(tb, links);
        tb.Inlines = inlines;
        return tb;
    }

    /// <summary>True when the runs hold a visible character.</summary>
    private static bool HasText(IEnumerable<NewsRun> runs) => runs.Any(r => r.Text.Trim().Length > 0);
}
