/*
 * Runs the launcher window as a state machine around one main button: CheckAsync picks the state
 * from the install status, the game folder, whether the game is already running, and a freshly
 * fetched manifest and sync plan. OnPrimaryClick then sends that button to install, folder
 * picking, retry, update, play or close, depending on the current state. The shared fields
 * _updater, _manifest, _plan and _pendingRelease are filled by CheckAsync and PlayAsync, and the
 * update, play, mods-list and toggle code read them afterwards. Updating applies the mod plan
 * first, then downloads any newer launcher release and restarts into it. Separate loops keep
 * polling server status and ping while _running holds.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace PriveRex.Linux;

public partial class MainWindow : Window
{
    /// <summary>
    /// SHA-256 of the running executable, computed on first need in PendingSelfUpdate and reused
    /// for every later comparison.
    /// </summary>
    private string? _selfSha;
    /// <summary>
    /// Newer launcher release, if one was found; while it is non-null AllUpToDate is false, so Play
    /// turns into Update.
    /// </summary>
    private LinuxRelease? _pendingRelease;
    private const string UiFont = "Segoe UI, Cantarell, Noto Sans, Ubuntu, DejaVu Sans";
    private const string LogoFont = "avares://PriveRex/Assets/Fonts#ValaLogo";
    private const double ButtonWidth = 360;
    /// <summary>
    /// When true, PendingSelfUpdate looks for no release at all.
    /// </summary>
    private readonly bool _afterUpdate;
    private Settings _settings = null!;
    private Updater? _updater;
    private Manifest? _manifest;
    private Page _page = Page.Main;
    private SyncPlan? _plan;
    private ServerStatus? _server;
    /// <summary>
    /// Once set, PendingSelfUpdate stops offering releases, so a failed self-update is not
    /// attempted again while this window lives; CheckAsync shows the text under the Play button.
    /// </summary>
    private string? _selfUpdateError;
    private DispatcherTimer? _confirmTimer;
    /// <summary>
    /// Arms the two-click remove: the first click sets it, and ResetRemoveButton or the 4-second
    /// timer disarms it.
    /// </summary>
    private bool _confirming;
    private FbMode _fbMode;
    private bool _fbBusy;
    private bool _fbEmptyError;
    private const double FireFpsActive = 30;
    private const double FireFpsInactive = 15;
    private FireFx? _fire;
    private WriteableBitmap? _fireBmp;
    private DispatcherTimer? _fireTimer;
    private double _stampLast;
    private bool _fireStampOff;
    private const double NewsContentWidth = 510;
    private NewsPost? _news;
    private string? _newsMsg;
    private bool _newsBusy;
    /// <summary>
    /// Set just before SwapAndRestart hands over to the new launcher.
    /// </summary>
    private bool _restarting;
    private const double SecondaryTextSize = 14;
    private const double DescriptionWidth = 400;
    private const double GroupGap = 8;
    /// <summary>
    /// With these sizes the knob's left margin moves between KnobInset = 2 (off) and 34 − 14 − 2 =
    /// 18 (on), so it keeps a 2-pixel gap at either end.
    /// </summary>
    private const double ToggleWidth = 34;
    private const double ToggleHeight = 18;
    private const double KnobSize = 14;
    private const double KnobInset = 2;

    /// <summary>
    /// Passes false, so a normal start checks for launcher self-updates.
    /// </summary>
    public MainWindow() : this(false) { }

    // Опрос сервера раз в 20 секунд, пока лаунчер на вкладке «Играть».
    private async Task PollServerAsync()
    {
        // The loop wakes every 20 s whatever the state, so entering Play can leave the shown
        // status up to 20 s old.
        while (_running)
        {
            if (_state == UiState.Play) await RefreshServerStatusAsync();
            await Task.Delay(20000);
        }
    }

    private int? _pingMs;

    // Среднее последних успешных измерений, округлённое.
    private int? PingAverage() => _pingRecent.Count > 0
        ? (int)Math.Round(_pingRecent.Average())
        : null;

    // Пинг меряем раз в 10 секунд, пока сервер нужен; среднее по 3 последним
    // удачным измерениям показываем, когда идёт игра.
    private async Task PollPingAsync()
    {
        while (_running)
        {
            // Ping is needed in every state where the player is about to play or is playing.
            var need = _state is UiState.Play or UiState.Update
                or UiState.Launching or UiState.GameRunning or UiState.Closing;
            // A 250 ms tick under a 10 s gate; _pingLast is stamped before the await, so the
            // interval runs from the start of one measurement to the start of the next.
            if (need && DateTime.UtcNow - _pingLast >= TimeSpan.FromSeconds(10))
            {
                _pingLast = DateTime.UtcNow;
                var raw = await PingClient.MeasureAsync();
                // A failed measurement (null) is dropped, so the average rests only on the last
                // successes.
                if (raw is { } ms)
                {
                    _pingRecent.Enqueue(ms);
                    while (_pingRecent.Count > 3) _pingRecent.Dequeue();
                }
                // Only the running-game view shows ping; it may receive null if nothing has
                // succeeded yet.
                if (_state == UiState.GameRunning)
                    ShowPing(PingAverage());
            }
            await Task.Delay(250);
        }
    }

    private async Task RefreshServerStatusAsync()
    {
        _statusFetchedAt = DateTime.UtcNow;
        _server = await ServerStatusClient.FetchAsync();
        UpdateStatusRow();
        // Когда сервер в сети — одна короткая вспышка.
        if (StatusRow.IsVisible && _server?.State == ServerState.Online)
        {
            // Removing the class, waiting 30 ms, then adding it back makes the halo animation play
            // again on every online refresh.
            DotHalo.Classes.Set("halo", false);
            await Task.Delay(30); // смена класса — новый запуск анимации
            DotHalo.Classes.Set("halo", true);
        }
    }

    private async Task WatchGameAsync()
    {
        SetState(UiState.GameRunning);
        var started = DateTime.UtcNow;
        // Polls once a second, so the measured play time is accurate to about one second.
        while (GameLauncher.IsGameRunning())
            await Task.Delay(1000);
        var played = DateTime.UtcNow - started;
        // After the game exits, everything is rechecked before feedback is offered with the
        // session length.
        await CheckAsync();
        MaybeAskFeedback(played);
    }

    private async Task CheckAsync()
    {
        // The order matters: installation, then folder, then a running game, and only then the
        // network check, which needs a valid folder for the Updater.
        if (!Installer.IsInstalled)
        {
            SetState(UiState.NotInstalled);
            return;
        }
        var dir = _settings.GameDir;
        if (dir is null || !SteamLocator.IsValheimDir(dir))
        {
            SetState(UiState.NeedFolder);
            SetCaption(L.T("notFound"), false);
            return;
        }
        // Игра уже запущена — проверять и качать нельзя.
        if (GameLauncher.IsGameRunning())
        {
            await WatchGameAsync();
            return;
        }
        SetState(UiState.Checking);
        try
        {
            // A new Updater is built on each check, so a changed GameDir takes effect.
            _updater = new Updater(dir, Platform.ProfileDir());
            _manifest = await _updater.FetchManifest();
            _pendingRelease = await PendingSelfUpdate();
            _plan = await _updater.Plan(_manifest);
            // Any exception from the manifest, release or plan fetch falls to the catch and leaves
            // the window in Retry.
            SetState(AllUpToDate ? UiState.Play : UiState.Update);
            // Сбой самообновления — под кнопкой «Играть» видна причина.
            if (_selfUpdateError is not null && _state == UiState.Play)
                SetCaption(_selfUpdateError, true);
        }
        catch (Exception ex)
        {
            SetState(UiState.Retry);
            SetCaption(Friendly(ex), true);
        }
    }

    /// <summary>
    /// False when no plan exists yet, when the plan has pending changes, or when a launcher release
    /// is waiting.
    /// </summary>
    private bool AllUpToDate => _plan is { UpToDate: true } && _pendingRelease is null;

    private string UpdateCaption()
    {
        bool modsPending = _plan is { UpToDate: false };
        // Example: a 3,145,728-byte mod download plus a 1,048,576-byte release is 4 MiB, which
        // formats as "4,0" (a decimal comma).
        double needMb = ((_plan?.DownloadBytes ?? 0) + (_pendingRelease?.Size ?? 0)) / 1048576d; // МБ (2^20)
        string mb = needMb.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
        // Key choice: both pending gives "updateNeeded", only the launcher "updateNeededLauncher",
        // otherwise "updateNeededMods".
        return L.F(_pendingRelease is not null && modsPending ? "updateNeeded"
            : _pendingRelease is not null ? "updateNeededLauncher" : "updateNeededMods", mb);
    }

    // Есть ли новее релиз лаунчера. SHA текущего exe считаем один раз и кешируем.
    private async Task<LinuxRelease?> PendingSelfUpdate()
    {
        // Skipped in debug builds, right after an update, after an earlier failure, where
        // self-update is unsupported, or when not running from the installed copy.
        if (!Endpoints.IsDebug && !_afterUpdate && _selfUpdateError is null
            && SelfUpdate.Supported && Installer.RunningFromInstalled)
        {
            var release = await ReleaseClient.FetchAsync();
            if (release is not null)
            {
                _selfSha ??= await Updater.Sha256(SelfUpdate.ExePath);
                // Any hash mismatch, not a version comparison, counts as an update; case is
                // ignored so hex digits in either case match.
                if (!string.Equals(_selfSha, release.Sha256, StringComparison.OrdinalIgnoreCase))
                    return release;
            }
        }
        return null;
    }

    private async Task SelfUpdateAsync(LinuxRelease release, double offset)
    {
        // Maps the download into the part of the bar left after the mods. Example: offset 0.75 and
        // f = 0.5 give 0.875.
        var progress = new Progress<double>(f =>
            SetProgress(offset + f * (1 - offset)));
        try
        {
            await _updater!.DownloadRelease(release, SelfUpdate.NewPath, progress);
            // До 10 секунд даём догрузиться новостям, что уже летели на старте.
            await Task.WhenAny(_startupNews, Task.Delay(10000));
            // Не перезапускаемся, пока открыты «Новости».
            while (_page == Page.News && IsVisible) await Task.Delay(300);
            _restarting = true;
            SelfUpdate.SwapAndRestart();
            QuitSoon();
        }
        catch (Exception ex)
        {
            // Removes a partial or unusable download; a failed delete is ignored.
            try { if (File.Exists(SelfUpdate.NewPath)) File.Delete(SelfUpdate.NewPath); }
            catch { /* уборка не обязательна */ }
            // Запоминаем ошибку (повторно не пробуем), а проверка продолжается.
            _selfUpdateError = L.F("selfUpdateFailed", Friendly(ex));
            // Because _selfUpdateError is now set, this check finds no pending release and can end
            // in Play if the mods are current.
            await CheckAsync();
        }
    }

    private async Task OnPrimaryClick()
    {
        // States without a case here (Checking, Updating, Launching, Closing) make the button do
        // nothing.
        switch (_state)
        {
            case UiState.NotInstalled:
                await InstallAsync();
                break;
            case UiState.NeedFolder:
                if (await PickFolder(msg => SetCaption(msg, true)))
                    await CheckAsync();
                break;
            case UiState.Retry:
                await CheckAsync();
                break;
            case UiState.Update:
                await UpdateAsync();
                break;
            case UiState.Play:
                await PlayAsync();
                break;
            case UiState.GameRunning:
                await CloseGameAsync();
                break;
        }
    }

    private async Task InstallAsync()
    {
        SetPrimary(L.T("installLauncher"), false, true);
        try
        {
            // The icon is loaded before the work moves off the UI thread; on success the installed
            // copy is started and this process quits.
            var icon = LoadIcon();
            await Task.Run(() => Installer.Install(icon));
            Installer.StartInstalled();
            QuitSoon();
        }
        catch (Exception ex)
        {
            SetState(UiState.NotInstalled);
            SetCaption(L.F("installFailed", ex.Message), true);
        }
    }

    private async Task CloseGameAsync()
    {
        SetState(UiState.Closing);
        // Closing runs on a worker thread; if the game is gone, the WatchGameAsync loop that set
        // GameRunning sees the exit and rechecks.
        await Task.Run(GameLauncher.CloseGame);
        if (GameLauncher.IsGameRunning()) SetState(UiState.GameRunning);
    }

    // ---------- обновление ----------

    private async Task UpdateAsync()
    {
        // Without a completed check there is nothing to apply, so the state is rebuilt first.
        if (_updater is null || _manifest is null || _plan is null) { await CheckAsync(); return; }
        SetState(UiState.Updating);
        // Модам — доля по объёму загрузки, самообновлению — оставшееся:
        // полоса не откатывается назад после шага лаунчера.
        var modShare = (double)(_plan.DownloadBytes) / Math.Max(1, _plan.DownloadBytes + (_pendingRelease?.Size ?? 0));
        var progress = new Progress<double>(f => SetProgress(f * modShare));
        try
        {
            if (!_plan.UpToDate)
            {
                await _updater.Apply(_plan, progress);
                // The plan is rebuilt after applying so UpToDate reflects what is on disk now.
                _plan = await _updater.Plan(_manifest);
            }

            // The launcher is replaced only once the mods are current, so a half-applied mod set
            // never ends in a restart.
            if (_pendingRelease is not null && _plan.UpToDate)
            {
                await SelfUpdateAsync(_pendingRelease, modShare);
                return; // при успехе процесс уже не здесь
            }
            SetState(AllUpToDate ? UiState.Play : UiState.Update);
        }
        catch (Exception ex)
        {
            // На Update, а не на Retry: кнопка сама запустит обновление заново.
            SetState(UiState.Update);
            SetCaption(Friendly(ex), true);
        }
    }

    private async Task PlayAsync()
    {
        if (_updater is null) { await CheckAsync(); return; }
        // A Steam executable that cannot be found is acceptable if Steam is already running; in
        // that case the bare command "steam" is passed on.
        var steam = SteamLocator.SteamExe();
        if (steam is null && !SteamLocator.IsSteamRunning())
        {
            SetCaption(L.T("noSteam"), true);
            return;
        }
        SetState(UiState.Checking);
        try
        {
            _manifest = await _updater.FetchManifest();
            // Manifest, release and plan are fetched again so that a server change made since the
            // last check is not missed.
            _pendingRelease = await PendingSelfUpdate(); // устаревший лаунчер — в игру нельзя
            _plan = await _updater.Plan(_manifest);
            if (!AllUpToDate)
            {
                SetState(UiState.Update);
                return;
            }
            await _updater.Apply(_plan);
            SetState(UiState.Launching);
            await GameLauncher.EnsureSteamRunningAsync(steam ?? "steam");
            _updater.Launch(_manifest);

            // До 90 секунд ждём, пока Valheim появится.
            var deadline = DateTime.UtcNow.AddSeconds(90);
            // Checks every 500 ms; after 90 s with no game process the window returns to Play with
            // a message.
            while (!GameLauncher.IsGameRunning())
            {
                if (DateTime.UtcNow > deadline)
                {
                    SetState(UiState.Play);
                    SetCaption(L.T("gameNotStarted"), true);
                    return;
                }
                await Task.Delay(500);
            }
            // Игра запущена — следим за ней
            await WatchGameAsync();
        }
        catch (Exception ex)
        {
            SetState(UiState.Retry);
            SetCaption(Friendly(ex), true);
        }
    }

    /// <summary>
    /// HttpClient timeouts arrive as TaskCanceledException, so they also read as offline; a
    /// Win32Exception usually means a process failed to start, shown here as missing Steam.
    /// </summary>
    private static string Friendly(Exception ex) => ex switch
    {
        HttpRequestException or TaskCanceledException => L.T("offline"),
        System.ComponentModel.Win32Exception => L.T("noSteam"),
        _ => ex.Message
    };

    // ---------- «Удалить обновление» (+ всё остальное) ----------

    private async Task OnRemoveClick()
    {
        // The first click only arms the button; a second click within 4 s is needed to go on.
        if (!_confirming) // первый клик — даём одуматься
        {
            _confirming = true;
            RemoveCaption.Text = "";
            SetSecondary(RemoveButton, RemoveText, L.T("removeConfirm"), true, true);
            // The timer is created once and reused; Stop followed by Start restarts the full 4 s
            // on every arming.
            _confirmTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(4), DispatcherPriority.Normal,
                (_, _) => ResetRemoveButton());
            _confirmTimer.Stop();
            _confirmTimer.Start();
            return;
        }
        // Second click while armed: disarm, then move on to the uninstall feedback page.
        ResetRemoveButton();
        // Дальше — страница обратной связи
        ShowFeedback(FbMode.Uninstall);
        await Task.CompletedTask;
    }

    private async Task OnChangeFolderClick()
    {
        FolderCaption.Text = "";
        if (await PickFolder(msg => FolderCaption.Text = msg))
            await CheckAsync();
    }

    // true = выбрали и сохранили папку; false — отмена или что-то не то
    private async Task<bool> PickFolder(Action<string> showError)
    {
        var top = this;
        var folders = await top.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Папка с Valheim", AllowMultiple = false });
        // The first picked folder is used; a folder with no local path is treated the same as a
        // cancel.
        var dir = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        if (dir is null) return false; // отмена в диалоге
        if (!SteamLocator.IsValheimDir(dir))
        {
            showError(L.T("badFolder"));
            return false;
        }
        // Settings are replaced with a modified copy and saved right away, before the caller
        // rechecks.
        _settings = _settings with { GameDir = dir };
        SaveSettings();
        UpdateFolderText();
        return true;
    }

    /// <summary>
    /// Fills the mods page: the required mods with a lock, then the optional
    /// ones with a switch, the count, and how many mods the list leaves out.
    /// </summary>
    private void RenderModsList()
    {
        // The list is rebuilt from scratch on each call, so repeated calls never duplicate rows.
        ModsList.Children.Clear();
        TextBlock Line(string text, IBrush brush) => new()
        {
            Text = text, FontFamily = new FontFamily(UiFont), FontSize = SecondaryTextSize, Foreground = brush,
            TextWrapping = TextWrapping.Wrap,
        };
        if (_manifest is null || _updater is null)
        {
            ModsList.Children.Add(Line(L.T("modsUnavailable"), Muted));
            return;
        }
        // Only mods for this OS count; the header shows the listed ones, and the rest are reported
        // at the end as hidden.
        var mods = _manifest.ModsForThisOs.ToList();
        var listed = mods.Where(m => m.IsListed).ToList();
        ModsList.Children.Add(new TextBlock
        {
            Text = L.ModsCount(listed.Count), FontFamily = new FontFamily(UiFont), FontSize = SecondaryTextSize,
            Foreground = Muted, Margin = new Thickness(0, 0, 0, GroupGap),
        });
        bool first = true;
        // Required mods come first, then optional; a group line separates the groups only when
        // both have rows, and thin lines separate rows within a group.
        foreach (bool required in new[] { true, false })
        {
            var group = listed.Where(m => m.Required == required).ToList();
            if (group.Count == 0) continue;
            if (!first)
                ModsList.Children.Add(new Border { Height = 1, Background = GroupLine, Margin = new Thickness(0, GroupGap) });
            first = false;
            for (int i = 0; i < group.Count; i++)
            {
                if (i > 0) ModsList.Children.Add(new Border { Height = 1, Background = RowLine });
                ModsList.Children.Add(ModRow(group[i]));
            }
        }
        int hidden = mods.Count - listed.Count;
        if (hidden > 0)
        {
            var more = Line(L.F("modsHidden", hidden), Muted);
            more.Margin = new Thickness(0, GroupGap, 0, 0);
            ModsList.Children.Add(more);
        }
    }

    /// <summary>One mod: its name and description, and on the right a lock
    /// (required) or a switch showing whether it is enabled.</summary>
    private Control ModRow(ModInfo mod)
    {
        var row = new DockPanel { Margin = new Thickness(0, 10) };
        var text = new StackPanel { Spacing = 2, MaxWidth = DescriptionWidth, HorizontalAlignment = HorizontalAlignment.Left };
        text.Children.Add(new TextBlock
        {
            Text = mod.Name, FontFamily = new FontFamily(UiFont), FontSize = SecondaryTextSize,
            FontWeight = FontWeight.SemiBold, Foreground = TextBrush,
        });
        // A mod with an empty description shows its name alone.
        if (mod.Description != "")
            text.Children.Add(new TextBlock
            {
                Text = mod.Description, FontFamily = new FontFamily(UiFont), FontSize = SecondaryTextSize,
                Foreground = Muted, TextWrapping = TextWrapping.Wrap,
            });

        Control mark;
        if (mod.Required)
        {
            // A padlock: the shackle over the body.
            mark = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M2,7 H12 V15 H2 Z M4,7 V5 A3,3 0 0 1 10,5 V7 H8.5 V5 A1.5,1.5 0 0 0 5.5,5 V7 Z"),
                Fill = LockGreen, Width = 14, Height = 16,
            };
        }
        else
        {
            // The enabled state is read once when the row is built; the tap handler captures `on`
            // and updates it only after a successful toggle.
            bool on = _updater!.IsModEnabled(_manifest!, mod.Path);
            double KnobLeft(bool isOn) => isOn ? ToggleWidth - KnobSize - KnobInset : KnobInset;
            var knob = new Border
            {
                Width = KnobSize, Height = KnobSize, CornerRadius = new CornerRadius(KnobSize / 2),
                Background = TextBrush, HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(KnobLeft(on), 0, 0, 0),
                Transitions = new Transitions
                {
                    new ThicknessTransition { Property = MarginProperty, Duration = ToggleDuration },
                },
            };
            // Outside Idle the switch is faded and takes no taps; SetState redraws the list.
            var sw = new Border
            {
                Width = ToggleWidth, Height = ToggleHeight, CornerRadius = new CornerRadius(ToggleHeight / 2),
                Background = Fade(on ? Accent : ToggleOff, !Idle), Child = knob,
                Cursor = Idle ? new Cursor(StandardCursorType.Hand) : null,
            };
            // The handler checks Idle again, since the state can change after the row was drawn.
            sw.Tapped += async (_, _) =>
            {
                if (!Idle) return;
                bool want = !on;
                // A mod with a warning is switched on only once the player confirms it.
                if (want && mod.Warning is { } warning &&
                    !await ConfirmDialog.AskAsync(this, L.T("enableTitle"), warning, L.T("enableYes"), L.T("enableCancel")))
                    return;
                // When ToggleMod reports no change, the switch keeps its old look.
                if (!ToggleMod(mod.Path, want)) return;
                on = want;
                sw.Background = on ? Accent : ToggleOff;
                knob.Margin = new Thickness(KnobLeft(on), 0, 0, 0);
            };
            mark = sw;
        }
        mark.VerticalAlignment = VerticalAlignment.Center;
        mark.Margin = new Thickness(16, 0, 0, 0);
        // The mark is docked right and added before the text, so the text takes the space that is
        // left.
        DockPanel.SetDock(mark, Dock.Right);
        row.Children.Add(mark);
        row.Children.Add(text);
        return row;
    }

    private void UpdateFolderText() => FolderPath.Text = _settings.GameDir ?? L.T("noFolder");

    /// <summary>Opens a web address or a folder with the desktop's handler.</summary>
    private static void OpenUrl(string target) => Spawn.Detached("xdg-open", target);

    /// <returns>true = состояние переключено; false = состояние не менялось
    /// (чекбокс встаёт обратно).</returns>
    private bool ToggleMod(string path, bool enable)
    {
        // Менять можно только в простое.
        if (_manifest == null || _updater == null || !Idle) return false;
        // On success the hint goes back to its normal text; on failure it shows the error in red
        // and the caller leaves the switch as it was.
        try
        {
            _updater.SetModEnabled(_manifest, path, enable);
            ModsHint.Text = L.T("modsHint");
            ModsHint.Foreground = Muted;
            return true;
        }
        catch (Exception ex)
        {
            ModsHint.Text = L.F("modToggleFailed", Friendly(ex));
            ModsHint.Foreground = ErrorBrush;
            return false;
        }
    }
}
