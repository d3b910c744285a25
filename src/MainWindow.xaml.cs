/*
 * Main window of a media player: it lists live channels, movies and series from the configured
 * sources, filters and sorts them, and plays them through a PlayerEngine that draws into a hosted
 * WinForms panel. Activating a source loads its live list from ChannelCache or SourceLoader.
 * SetLoaded and ShowKind then pick the list for the selected kind, SetChannels rebuilds the
 * country and group pickers, and ApplyFilter produces _view, which is bound to ChList. Playback
 * runs from Activate to PlayChannel, and engine events come back through the dispatcher to
 * OnEngine and OnEnded. Timers handle the debounced search, the seek bar, channel-number entry and
 * guide fetching, while the shared settings object _s is saved after each change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared.Structures;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace BeastXtreamPlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Buffer lengths in seconds offered by the gear menu. The entry equal to _s.BufferSeconds is
    /// shown checked, and 0 is labelled as the lowest-delay choice.
    /// </summary>
    static readonly int[] BufferChoices = { 0, 3, 5, 10, 15, 30, 45, 60 };

    /// <summary>
    /// Settings are loaded once here and then read and saved by most handlers below.
    /// </summary>
    readonly Settings _s = Settings.Load();
    /// <summary>
    /// Stays null until OnLoaded creates it, and stays null if creation throws, which is why every
    /// playback path checks it first.
    /// </summary>
    PlayerEngine? _eng;
    /// <summary>
    /// Panel hosted in Host for video output. OnLoaded hands its handle to the engine, and
    /// PaintWelcome uses its background image. The colour matches the one PaintWelcome clears to.
    /// </summary>
    readonly WinForms.Panel _panel = new() { BackColor = Drawing.Color.FromArgb(8, 9, 12) };
    /// <summary>
    /// Debounce for search: each text change restarts this timer, so ApplyFilter runs once, 180 ms
    /// after the last keystroke.
    /// </summary>
    readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };

    SourceConfig? _src;
    /// <summary>
    /// _all is the unfiltered list of the current kind. _byKey maps FavKey to a channel, keeping
    /// the first on duplicate keys. _view is the filtered and sorted list shown in ChList.
    /// </summary>
    List<Channel> _all = new();
    Dictionary<string, Channel> _byKey = new();
    List<Channel> _view = new();
    Channel? _cur;
    /// <summary>
    /// Token of the latest source load. A new load cancels it, so a slower older load cannot
    /// overwrite newer results.
    /// </summary>
    CancellationTokenSource? _loadCts;
    /// <summary>
    /// Set in OnLoaded. Handlers return early before then, since initial control values raise
    /// change events during construction.
    /// </summary>
    bool _ready;
    /// <summary>
    /// Suppresses SourceBox_Changed while FillSources resets the combo box, so the reset does not
    /// start another load.
    /// </summary>
    bool _updatingSources;
    /// <summary>
    /// Once set, AutoResume does nothing more. It is also set after the source dialog loads a list,
    /// so a later load will not autoplay.
    /// </summary>
    bool _resumed;

    bool _fs;
    bool _sideHidden;
    bool _sideWasHidden;
    /// <summary>
    /// Window style, resize mode, state and sidebar visibility captured on entering fullscreen and
    /// restored on leaving it.
    /// </summary>
    WindowStyle _prevStyle;
    ResizeMode _prevResize;
    WindowState _prevState;
    /// <summary>
    /// Aspect ratio last chosen in the gear menu; null means the engine default. Used only to show
    /// which entry is checked.
    /// </summary>
    string? _aspect;
    PState _state;

    /// <summary>
    /// Content kind being browsed: "live", "vod" or "series". Channels also use "ep" for episodes
    /// built in PlayEpisode.
    /// </summary>
    string _kind = "live";
    bool _updatingKind;
    /// <summary>
    /// Per-kind lists for the active source, filled by SetLoaded and LoadKindAsync and cleared
    /// whenever the source changes.
    /// </summary>
    readonly Dictionary<string, List<Channel>> _lists = new();
    /// <summary>
    /// Last filtered view computed while browsing live channels. Zap uses it while a live channel
    /// plays, even if another kind is on screen.
    /// </summary>
    List<Channel> _liveView = new();
    CancellationTokenSource? _kindCts;

    Osd? _osd;
    /// <summary>
    /// Updates the seek bar twice a second. Every tenth tick, about every 5 seconds, it also saves
    /// playback progress.
    /// </summary>
    readonly DispatcherTimer _seekTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// A pause of 1.5 s after the last digit key commits the typed channel number.
    /// </summary>
    readonly DispatcherTimer _digitTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    string _digits = "";
    /// <summary>
    /// _seekDrag is true while the user drags the thumb. _seekSet is true while SeekTick moves the
    /// slider, so Seek_Changed can ignore that change.
    /// </summary>
    bool _seekDrag;
    bool _seekSet;
    int _tickN;

    /// <summary>
    /// Episode list of the series being played, the index of the current episode in it, and the
    /// series channel used to name episodes.
    /// </summary>
    List<Xtream.Episode> _eps = new();
    int _epIdx;
    Channel? _epSeries;

    /// <summary>
    /// Debounce for guide requests: scroll, filter and refresh events restart it, and EpgTick runs
    /// 350 ms after they stop.
    /// </summary>
    readonly DispatcherTimer _epgTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Fires every 30 seconds to queue guide fetches and redraw the info panel, so the progress bar
    /// and minutes left stay current.
    /// </summary>
    readonly DispatcherTimer _epgRefresh = new() { Interval = TimeSpan.FromSeconds(30) };
    CancellationTokenSource _epgCts = new();

    /// <summary>
    /// Selected country code and group name filters; null means "All". _allGroups holds each
    /// group's name, channel count and country code for the current list.
    /// </summary>
    string? _country;
    string? _group;
    bool _updatingLists;
    List<(string Name, int Count, string Country)> _allGroups = new();

    public MainWindow()
    {
        InitializeComponent();

        // Restores the saved window size without going below the XAML minimums, and clamps the
        // saved sidebar width to the 260–900 range that SetSidebar also uses.
        Width = Math.Max(MinWidth, _s.WinW);
        Height = Math.Max(MinHeight, _s.WinH);
        VideoCol.Width = new GridLength(Math.Clamp(_s.SidebarWidth, 260, 900));
        Topmost = _s.AlwaysOnTop;
        VolSlider.Value = _s.Volume;

        Host.Child = _panel;
        // Double-clicking the video first hides the sidebar. If the sidebar is already hidden or
        // the window is fullscreen, it toggles fullscreen instead. The work is queued on the
        // dispatcher so it runs after the WinForms event returns.
        _panel.MouseDoubleClick += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (!_sideHidden && !_fs)
                SetSidebar(false);
            else
                ToggleFullscreen();
        });
        // Keeps the preview at 16:9 whenever the video area is resized.
        VideoArea.SizeChanged += (_, _) => FitPreview();
        _panel.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Right)
                Dispatcher.BeginInvoke(() => ShowGearMenu());
        };
        // Each wheel notch changes the volume by 5 in the direction of the wheel, whatever the
        // size of the delta.
        _panel.MouseWheel += (_, e) => Dispatcher.BeginInvoke(() => AdjustVolume(e.Delta > 0 ? 5 : -5));

        // These one-shot timers stop themselves before acting, so each burst of restarts results
        // in a single call.
        _searchTimer.Tick += (_, _) =>
        {
            _searchTimer.Stop();
            ApplyFilter();
        };
        _seekTimer.Tick += SeekTick;
        // Runs for the life of the window. SeekTick returns early unless on-demand content is
        // loaded.
        _seekTimer.Start();
        _digitTimer.Tick += (_, _) =>
        {
            _digitTimer.Stop();
            CommitDigits();
        };
        _epgTimer.Tick += (_, _) =>
        {
            _epgTimer.Stop();
            EpgTick();
        };
        _epgRefresh.Tick += (_, _) =>
        {
            QueueEpg();
            UpdateInfo();
        };
        _epgRefresh.Start();
        // Scrolling the channel list queues a guide fetch for the rows that have come into view.
        ChList.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => QueueEpg()));

        SourceInitialized += (_, _) => Util.DarkTitleBar(this);
        Loaded += OnLoaded;
        Closing += OnClosing;
        PreviewKeyDown += OnPreviewKeyDown;

        // Labels are drawn from the loaded settings before the window is shown.
        UpdateBufLabel();
        UpdateSortLabel();
        UpdateMuteIcon();
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Set first so that the filtering and selection handlers run for the calls below.
        _ready = true;
        _osd = new Osd(this);
        // Shows a placeholder picture in the video panel until something plays.
        PaintWelcome(_s.Sources.Count == 0 ? "Add a source to begin" : "Click a channel to start");

        try
        {
            // Engine start-up is isolated: if it throws, the window still lists channels and
            // PlayChannel reports that the engine is unavailable.
            _eng = new PlayerEngine();
            _eng.SetWindow(_panel.Handle);
            _eng.Volume = _s.Volume;
            _eng.Mute = _s.Muted;
            // Engine events are forwarded through Dispatcher.BeginInvoke, so OnEngine and OnEnded
            // run on the UI thread.
            _eng.Changed += (st, pct, msg) => Dispatcher.BeginInvoke(() => OnEngine(st, pct, msg));
            _eng.Ended += () => Dispatcher.BeginInvoke(OnEnded);
        }
        catch (Exception ex)
        {
            App.Log(ex.ToString());
            SetStatus("Video engine failed to start: " + ex.Message, "BadBrush");
        }

        FillSources();
        // Uses the saved active source, or the first source if that id no longer exists.
        var active = _s.Sources.FirstOrDefault(x => x.Id == _s.ActiveSourceId) ?? _s.Sources.FirstOrDefault();
        if (active == null)
            Dispatcher.BeginInvoke(() => OpenSourceDialog(null), DispatcherPriority.ApplicationIdle);
        else
            _ = ActivateSourceAsync(active, false);

        // Started without awaiting. Its errors are caught inside CheckUpdateAsync.
        _ = CheckUpdateAsync(false);
    }

    /// <summary>
    /// Manual checks report every outcome in a message box. Automatic checks wait 6 seconds, stay
    /// silent unless an update is found, and only log errors. A null result from Updater.CheckAsync
    /// means no update is available.
    /// </summary>
    async Task CheckUpdateAsync(bool manual)
    {
        if (!Updater.Enabled)
        {
            if (manual)
                MessageBox.Show(this, "This copy has no update address (update.url next to the program is missing).",
                    "BeastXtreamPlayer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            if (!manual)
                await Task.Delay(6000);
            var info = await Updater.CheckAsync(_s, manual, CancellationToken.None);
            if (info == null)
            {
                if (manual)
                    MessageBox.Show(this, "You have the latest version (" + Updater.CurrentText + ").",
                        "BeastXtreamPlayer", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            new UpdateWindow(info, _s) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            App.Log("update check: " + ex.Message);
            if (manual)
                MessageBox.Show(this, "Could not check for updates: " + ex.Message,
                    "BeastXtreamPlayer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void OnClosing(object? sender, CancelEventArgs e)
    {
        try
        {
            // Size is stored only in the normal windowed state, so maximized or fullscreen
            // dimensions never become the saved size.
            if (!_fs && WindowState == WindowState.Normal)
            {
                _s.WinW = Width;
                _s.WinH = Height;
            }
            // Sidebar width is stored only while the sidebar is shown and the column is wider than
            // 100 px, so a collapsed layout is not saved.
            if (!_sideHidden && VideoCol.ActualWidth > 100)
                _s.SidebarWidth = VideoCol.ActualWidth;
            _s.Save();
        }
        catch { }
        // Must run before the engine is disposed, because SaveProgress reads the engine's current
        // time and length.
        SaveProgress();
        _loadCts?.Cancel();
        _kindCts?.Cancel();
        _osd?.Close();
        _eng?.Dispose();
    }

    // ---- sources ----

    void FillSources()
    {
        // ItemsSource is cleared and given a fresh copy so the combo box refreshes after sources
        // change. The flag keeps the selection assignment from triggering a reload.
        _updatingSources = true;
        SourceBox.ItemsSource = null;
        SourceBox.ItemsSource = _s.Sources.ToList();
        SourceBox.SelectedItem = _s.Sources.FirstOrDefault(x => x.Id == _s.ActiveSourceId);
        _updatingSources = false;
    }

    void SourceBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _updatingSources)
            return;
        // Only a real user selection reaches here; the flag and _ready filter out programmatic
        // changes.
        if (SourceBox.SelectedItem is SourceConfig sc)
            _ = ActivateSourceAsync(sc, false);
    }

    /// <summary>
    /// Loads the live list for a source. A cache from ChannelCache is shown at once and, if saved
    /// less than 6 hours ago, no network load follows. Example: cache saved 2 h ago shows and
    /// returns; saved 7 h ago shows, then reloads. Without a cache, or when forced, the list is
    /// cleared first. If the load fails and a cache was shown, the cache stays visible with an
    /// offline notice. Its own token is kept in a local variable, so checks after each await refer
    /// to this call, not to a newer one.
    /// </summary>
    async Task ActivateSourceAsync(SourceConfig sc, bool force)
    {
        _loadCts?.Cancel();
        var cts = _loadCts = new CancellationTokenSource();
        var ct = cts.Token;

        _src = sc;
        _s.ActiveSourceId = sc.Id;
        _s.Save();
        // Kind lists belong to the previous source, so they are dropped and the view returns to
        // live before anything is loaded.
        _lists.Clear();
        ResetKind();

        bool haveCache = false;
        if (!force && ChannelCache.TryLoad(sc.Id, out var cached, out var savedAt, "live"))
        {
            // Cached channels are prepared with the source id before use, as they also are after
            // LoadKindAsync reads a cache.
            foreach (var c in cached)
                c.Prepare(sc.Id);
            SetLoaded(cached);
            haveCache = true;
            if (DateTime.UtcNow - savedAt < TimeSpan.FromHours(6))
            {
                // Shows the source's saved account text, or the channel count when there is none.
                SetStatus(sc.LastInfo.Length > 0 ? sc.LastInfo : $"{cached.Count:N0} channels", "MutedBrush");
                AutoResume();
                return;
            }
        }
        else if (force || _all.Count > 0)
        {
            // The else branch runs when there is no usable cache. Clearing here keeps the previous
            // source's channels off screen during a forced or first load.
            SetLoaded(new List<Channel>());
        }

        SetStatus("Loading channels…", "AccentSolid");
        try
        {
            // Progress<string> is created on the UI thread, so its callback posts status text back
            // there. Messages arriving after cancellation are dropped.
            var progress = new Progress<string>(m =>
            {
                if (!ct.IsCancellationRequested)
                    SetStatus(m, "AccentSolid");
            });
            var result = await SourceLoader.LoadAsync(sc, progress, ct);
            // A newer activation cancelled this one, so the result is discarded instead of
            // replacing the newer list.
            if (ct.IsCancellationRequested)
                return;
            ApplyLoad(sc, result);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (ct.IsCancellationRequested)
                return;
            App.Log(ex.ToString());
            if (haveCache)
            {
                SetStatus("Offline – showing saved list (" + ex.Message + ")", "BadBrush");
                AutoResume();
                return;
            }
            SetStatus("⚠ " + ex.Message, "BadBrush");
            PaintWelcome("⚠ " + ex.Message);
        }
    }

    /// <summary>
    /// Stores the user agent and info text the loader reported on the source, caches the channels
    /// for the next start, and then shows them.
    /// </summary>
    void ApplyLoad(SourceConfig sc, LoadResult r)
    {
        sc.UserAgent = r.UserAgent;
        sc.LastInfo = r.Info;
        _s.Save();
        ChannelCache.Save(sc.Id, r.Channels, "live");
        SetLoaded(r.Channels);
        SetStatus(r.Info, "MutedBrush");
        AutoResume();
    }

    void AutoResume()
    {
        // The flag is set before the checks, so only the first completed load can autoplay, even
        // if it finds nothing to play.
        if (_resumed)
            return;
        _resumed = true;
        // Autoplay requires the setting, the live kind and a last-channel key that still exists in
        // the freshly built _byKey map.
        if (_s.AutoPlayLast && _kind == "live" && _s.LastChannelKey.Length > 0
            && _byKey.TryGetValue(_s.LastChannelKey, out var last))
        {
            ChList.SelectedItem = last;
            ChList.ScrollIntoView(last);
            PlayChannel(last);
            return;
        }
        if (_all.Count > 0)
            PaintWelcome("Click a channel to start");
    }

    // ---- content kinds ----

    static string Noun(string kind) => kind switch
    {
        "vod" => "movies",
        "series" => "series",
        _ => "channels",
    };

    void SetLoaded(List<Channel> list)
    {
        // An M3U source delivers every kind in one list, so it is split into _lists by
        // Channel.Kind. Example: 100 live and 20 vod entries give _lists["live"] with 100 and
        // _lists["vod"] with 20. For other sources the list is all live.
        if (_src?.Kind == "m3u")
        {
            _lists.Clear();
            foreach (var g in list.GroupBy(c => c.Kind))
                _lists[g.Key] = g.ToList();
        }
        // An M3U with no live entries still gets an empty live list, so that ShowKind finds the
        // key.
        _lists["live"] = _src?.Kind == "m3u"
            ? (_lists.TryGetValue("live", out var live) ? live : new List<Channel>())
            : list;
        ShowKind();
    }

    void ShowKind()
    {
        // Uses an already-held list. Otherwise non-M3U sources fetch the non-live kinds on demand,
        // and anything else shows empty.
        if (_lists.TryGetValue(_kind, out var list))
        {
            SetChannels(list);
            return;
        }
        if (_kind != "live" && _src != null && _src.Kind != "m3u")
        {
            _ = LoadKindAsync(_kind, false);
            return;
        }
        SetChannels(new List<Channel>());
    }

    void ResetKind()
    {
        _kindCts?.Cancel();
        _kind = "live";
        // The flag stops Kind_Changed from treating the programmatic check as a user switch.
        _updatingKind = true;
        KindLive.IsChecked = true;
        _updatingKind = false;
        UpdateSortLabel();
    }

    void Kind_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready || _updatingKind)
            return;
        // Derives the kind from the radio buttons, with live as the fallback when neither of the
        // other two is checked.
        string kind = KindVod.IsChecked == true ? "vod" : KindSeries.IsChecked == true ? "series" : "live";
        if (kind == _kind)
            return;
        _kind = kind;
        // Cancels any fetch for the previous kind. Its result would still land in _lists but would
        // not be shown.
        _kindCts?.Cancel();
        UpdateSortLabel();
        if (kind == "live" && _src != null)
            SetStatus(_src.LastInfo, "MutedBrush");
        ShowKind();
    }

    /// <summary>
    /// Loads movies or series for an Xtream-style source. The cache is read on a worker thread, and
    /// after each await the result is dropped if the call was cancelled or the active source
    /// changed. A cache under 6 hours old ends the call. Otherwise the list is fetched, cached on a
    /// worker thread, stored in _lists and shown only if that kind is still selected. On failure
    /// the cached list, if shown, stays with an offline notice.
    /// </summary>
    async Task LoadKindAsync(string kind, bool force)
    {
        var sc = _src;
        if (sc == null || sc.Kind == "m3u")
            return;
        // Without force, a list already held is reused. It is redisplayed only when this kind is
        // still the one selected.
        if (!force && _lists.ContainsKey(kind))
        {
            if (_kind == kind)
                ShowKind();
            return;
        }

        _kindCts?.Cancel();
        var cts = _kindCts = new CancellationTokenSource();
        var ct = cts.Token;
        string noun = Noun(kind);
        bool shown = false;

        if (!force)
        {
            var cached = await Task.Run<(List<Channel> List, DateTime Saved)?>(() =>
                ChannelCache.TryLoad(sc.Id, out var list, out var saved, kind) ? (list, saved) : null);
            if (ct.IsCancellationRequested || _src != sc)
                return;
            if (cached.HasValue)
            {
                var (list, saved) = cached.Value;
                foreach (var c in list)
                    c.Prepare(sc.Id);
                _lists[kind] = list;
                if (_kind == kind)
                    SetChannels(list);
                shown = true;
                if (DateTime.UtcNow - saved < TimeSpan.FromHours(6))
                {
                    SetStatus($"{list.Count:N0} {noun}", "MutedBrush");
                    return;
                }
            }
        }

        // Without a cache, the previous kind's rows are cleared so they are not mistaken for this
        // kind during the fetch.
        if (!shown && _kind == kind)
            SetChannels(new List<Channel>());
        SetStatus("Loading " + noun + "…", "AccentSolid");
        try
        {
            var list = await Xtream.LoadKindAsync(sc, kind, ct);
            if (ct.IsCancellationRequested || _src != sc)
                return;
            _lists[kind] = list;
            await Task.Run(() => ChannelCache.Save(sc.Id, list, kind));
            if (_kind == kind)
                SetChannels(list);
            SetStatus($"{list.Count:N0} {noun}", "MutedBrush");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (ct.IsCancellationRequested)
                return;
            App.Log(ex.ToString());
            SetStatus(shown ? "Offline – showing saved list (" + ex.Message + ")" : "⚠ " + ex.Message, "BadBrush");
        }
    }

    // ---- lists and filtering ----

    void SetChannels(List<Channel> list)
    {
        // Installs a new list as the current kind and resets both filter pickers. Favourite flags
        // are refreshed from the settings. If the playing channel has the same FavKey in the new
        // list, _cur switches to that instance and it is marked as playing, so the highlight
        // survives a reload.
        _all = list;
        _byKey = new Dictionary<string, Channel>(list.Count);
        foreach (var c in list)
        {
            c.IsFavorite = _s.Favorites.Contains(c.FavKey);
            _byKey.TryAdd(c.FavKey, c);
        }
        if (_cur != null && _byKey.TryGetValue(_cur.FavKey, out var same))
        {
            _cur = same;
            same.IsPlaying = true;
        }

        // Per-group counts; the country code is the first part returned by Geo.Split on the group
        // name.
        _allGroups = list.GroupBy(c => c.Group)
            .Select(g => (Name: g.Key, Count: g.Count(), Country: Geo.Split(g.Key).Item1))
            .ToList();

        // Groups are merged per country. Countries with a code sort first, and the empty-code
        // country goes last; each set is ordered by label ignoring case. Example: groups of 3 and
        // 2 channels sharing one code give one entry with 5.
        var countries = _allGroups.GroupBy(g => g.Country)
            .Select(g => new CountryItem(g.Key, Geo.NameOf(g.Key), g.Sum(x => x.Count)))
            .OrderBy(x => x.Code.Length == 0 ? 1 : 0)
            .ThenBy(x => x.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // The "All" entry has a null code, which Country_Changed turns into no country filter.
        countries.Insert(0, new CountryItem(null, "All", list.Count));

        _country = null;
        _group = null;
        // The flag keeps Country_Changed from firing for this reset. RebuildGroups then does the
        // same for the group list.
        _updatingLists = true;
        CountryList.ItemsSource = countries;
        CountryList.SelectedIndex = 0;
        _updatingLists = false;
        RebuildGroups();
        ApplyFilter();
    }

    /// <summary>
    /// Builds _view in stages: the source list (Recent order or all), the favourites filter, the
    /// country and group filters, the search terms and then the sort. The Recent tab keeps the
    /// most-recent-first order and skips keys missing from the current list. After binding, it
    /// updates the count text, reselects the playing channel if it is visible, and queues guide
    /// fetches.
    /// </summary>
    void ApplyFilter()
    {
        if (!_ready)
            return;

        bool recent = TabRecent.IsChecked == true;
        IEnumerable<Channel> items;
        if (recent)
        {
            var list = new List<Channel>();
            foreach (var key in _s.Recent)
                if (_byKey.TryGetValue(key, out var c))
                    list.Add(c);
            items = list;
        }
        else
        {
            items = _all;
        }

        if (TabFav.IsChecked == true)
            items = items.Where(c => c.IsFavorite);

        // Search, Favourites and Recent override the country and group pickers, which UpdateLevel
        // also hides in those cases.
        bool narrowed = recent || TabFav.IsChecked == true || SearchBox.Text.Trim().Length > 0;
        if (!narrowed)
        {
            if (_country != null)
            {
                string cc = _country;
                items = items.Where(c => Geo.Split(c.Group).Item1 == cc);
            }
            if (_group != null)
            {
                string gg = _group;
                items = items.Where(c => c.Group == gg);
            }
        }

        // Each space-separated term of the folded search text must be contained in Channel.Search.
        // Example: "bbc news" keeps only channels whose Search text contains both "bbc" and
        // "news".
        string[] terms = Util.Fold(SearchBox.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length != 0)
            items = items.Where(c => terms.All(t => c.Search.Contains(t, StringComparison.Ordinal)));

        if (!recent)
        {
            // Live and other kinds keep separate sort settings. Any unrecognised value, including
            // "group", sorts by group and then by name using natural ordering.
            items = (_kind == "live" ? _s.Sort : _s.SortOther) switch
            {
                "az" => items.OrderBy(c => c.SortKey, NaturalComparer.Instance),
                "source" => items.OrderBy(c => c.Order),
                "added" => items.OrderByDescending(c => c.Added).ThenBy(c => c.Order),
                "rating" => items.OrderByDescending(c => c.Rating).ThenBy(c => c.SortKey, NaturalComparer.Instance),
                _ => items.OrderBy(c => c.GroupKey, NaturalComparer.Instance).ThenBy(c => c.SortKey, NaturalComparer.Instance),
            };
        }

        // The LINQ chain is evaluated once here; the count text and selection both use this list.
        _view = items.ToList();
        if (_kind == "live")
            _liveView = _view;
        ChList.ItemsSource = _view;

        string noun = Noun(_kind);
        // Shows "N channels" when nothing is filtered, or "N of M channels" otherwise.
        CountText.Text = _view.Count == _all.Count
            ? $"{_all.Count:N0} {noun}"
            : $"{_view.Count:N0} of {_all.Count:N0} {noun}";
        if (_cur != null && _view.Contains(_cur))
            ChList.SelectedItem = _cur;
        UpdateLevel();
        QueueEpg();
    }

    void SearchBox_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_ready)
            return;
        // The placeholder hint is shown only while the box is empty. The filtering itself waits
        // for the debounce timer.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    void Tab_Changed(object sender, RoutedEventArgs e)
    {
        if (_ready)
            ApplyFilter();
    }

    void RebuildGroups()
    {
        // Shows the groups of the selected country, or all groups. The "All" entry carries their
        // summed count.
        var groups = _country == null ? _allGroups : _allGroups.Where(g => g.Country == _country).ToList();
        var items = new List<GroupItem> { new GroupItem(null, groups.Sum(g => g.Count), "All") };
        // With a country chosen, group labels drop the country part using the second value of
        // Geo.Split. An empty code keeps the full names.
        bool strip = !string.IsNullOrEmpty(_country);
        items.AddRange(groups
            .OrderBy(g => Util.SortKey(g.Name), NaturalComparer.Instance)
            .Select(g => new GroupItem(g.Name, g.Count, strip ? Geo.Split(g.Name).Item2 : g.Name)));

        _updatingLists = true;
        CatList.ItemsSource = items;
        CatList.SelectedIndex = 0;
        _updatingLists = false;
        // Any group choice is cleared along with the list, matching the reset selection.
        _group = null;
    }

    void Country_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _updatingLists || CountryList.SelectedItem is not CountryItem item)
            return;
        // A null code means the "All" entry, which removes the country filter. The group list is
        // then rebuilt for the new country.
        _country = item.Code;
        RebuildGroups();
        ApplyFilter();
    }

    void Group_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _updatingLists || CatList.SelectedItem is not GroupItem item)
            return;
        _group = item.Name;
        ApplyFilter();
    }

    void UpdateLevel()
    {
        bool narrowed = SearchBox.Text.Trim().Length > 0 || TabFav.IsChecked == true || TabRecent.IsChecked == true;
        // The country list appears only with at least three entries ("All" plus two countries),
        // and the group list only with more than two entries. Both hide while the list is
        // narrowed.
        bool showCountries = !narrowed && CountryList.Items.Count >= 3;
        bool showGroups = !narrowed && CatList.Items.Count > 2;
        CountryList.Visibility = showCountries ? Visibility.Visible : Visibility.Collapsed;
        CatList.Visibility = showGroups ? Visibility.Visible : Visibility.Collapsed;
        // The group column collapses to zero width when hidden, so the channel list takes the
        // space.
        GroupCol.Width = showGroups ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
        GroupCol.MinWidth = showGroups ? 170 : 0;
    }

    // ---- sorting ----

    void SortBtn_Click(object sender, RoutedEventArgs e)
    {
        // Offers different sort menus for live and for other kinds. The checked entry reflects the
        // setting for the current kind.
        var menu = new ContextMenu();
        if (_kind == "live")
        {
            menu.Items.Add(Item("By group, then A–Z", () => SetSort("group"), _s.Sort == "group"));
            menu.Items.Add(Item("A–Z (all channels)", () => SetSort("az"), _s.Sort == "az"));
            menu.Items.Add(Item("Provider order", () => SetSort("source"), _s.Sort == "source"));
        }
        else
        {
            menu.Items.Add(Item("Recently added", () => SetSort("added"), _s.SortOther == "added"));
            menu.Items.Add(Item("Top rated", () => SetSort("rating"), _s.SortOther == "rating"));
            menu.Items.Add(Item("A–Z", () => SetSort("az"), _s.SortOther == "az"));
            menu.Items.Add(Item("By category, then A–Z", () => SetSort("group"), _s.SortOther == "group"));
        }
        Show(menu, SortBtn, PlacementMode.Bottom);
    }

    /// <summary>
    /// Saves the sort key into the setting for the current kind, then refreshes the label and the
    /// list.
    /// </summary>
    void SetSort(string sort)
    {
        if (_kind == "live")
            _s.Sort = sort;
        else
            _s.SortOther = sort;
        _s.Save();
        UpdateSortLabel();
        ApplyFilter();
    }

    void UpdateSortLabel()
    {
        // Any value not matched here, including "group", is labelled as group order.
        SortBtn.Content = (_kind == "live" ? _s.Sort : _s.SortOther) switch
        {
            "az" => "A–Z ▾",
            "source" => "Provider ▾",
            "added" => "Newest ▾",
            "rating" => "Top rated ▾",
            _ => "Groups ▾",
        };
    }

    // ---- playback ----

    void Activate(Channel c)
    {
        // Series entries without a URL open the episode picker. Movies from an "xtream" source
        // open the movie dialog. Anything else plays directly, including movies from M3U sources.
        if (c.Kind == "series" && c.Url.Length == 0)
        {
            OpenSeries(c);
            return;
        }
        if (c.Kind == "vod" && _src != null && _src.Kind == "xtream")
        {
            OpenMovie(c);
            return;
        }
        PlayChannel(c);
    }

    /// <summary>
    /// Starts playback of a channel, movie or episode. Progress of the previous item is saved
    /// first, while _cur still points to it. Live channels hide the seek row and are remembered as
    /// the last channel. Non-episode items move to the front of Recent. On-demand items resume from
    /// saved progress and hide the sidebar.
    /// </summary>
    void PlayChannel(Channel c)
    {
        if (_eng == null)
        {
            SetStatus("Video engine not available", "BadBrush");
            return;
        }
        SaveProgress();
        if (_cur != null)
            _cur.IsPlaying = false;
        _cur = c;
        c.IsPlaying = true;
        NowName.Text = c.Name;

        bool live = c.Kind == "live";
        SeekRow.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
        SeekSlider.Value = 0;
        TimeNow.Text = "0:00";
        TimeTotal.Text = "--:--";

        if (c.Kind != "ep")
        {
            if (live)
                _s.LastChannelKey = c.FavKey;
            // Recent is a most-recent-first list without duplicates, capped at 40 keys: the key is
            // removed, inserted at the front and the tail trimmed.
            _s.Recent.Remove(c.FavKey);
            _s.Recent.Insert(0, c.FavKey);
            if (_s.Recent.Count > 40)
                _s.Recent.RemoveRange(40, _s.Recent.Count - 40);
        }
        _s.Save();

        // On-demand items resume only from more than 10 s in. Example: a saved value of 125000 ms
        // starts there, while 8000 ms starts at 0.
        long start = !live && _s.Progress.TryGetValue(c.FavKey, out var saved) && saved > 10000 ? saved : 0;
        // Fullscreen shows the name, with the channel number for numbered live channels. Live
        // channels with a guide get a second flash that adds the current programme.
        if (_fs)
            _osd?.Flash((live && c.Number > 0 ? c.Number + "   " : "") + c.Name, Host, 1800);
        _eng.Play(c.Url, _src?.UserAgent ?? "", _s.BufferSeconds, live, start);
        if (!live && !_sideHidden)
            SetSidebar(false);
        UpdateInfo();
        if (live && _fs && c.HasEpg)
            _osd?.Flash((c.Number > 0 ? c.Number + "   " : "") + c.Name + "\n" + c.NowTime + "  " + c.NowTitle, Host, 1800);
    }

    void OpenMovie(Channel movie)
    {
        if (_src == null)
            return;
        // The dialog returning true means the user chose to play the movie.
        if (new MovieWindow(_src, movie, _s) { Owner = this }.ShowDialog() == true)
            PlayChannel(movie);
        // The dialog receives the settings, so the favourites list is refreshed when that tab is
        // showing.
        if (TabFav.IsChecked == true)
            ApplyFilter();
    }

    void OpenSeries(Channel series)
    {
        if (_src == null)
            return;
        // The series goes to the front of Recent even when the picker is cancelled.
        _s.Recent.Remove(series.FavKey);
        _s.Recent.Insert(0, series.FavKey);
        _s.Save();

        var w = new SeriesWindow(_src, series, _s.Progress) { Owner = this };
        if (w.ShowDialog() != true || w.Picked == null)
            return;
        _eps = w.All;
        _epSeries = series;
        // The picked episode is located by Id in the full list. If it is not found, -1 is handled
        // by PlayEpisode's range check.
        PlayEpisode(_eps.FindIndex(e => e.Id == w.Picked.Id));
    }

    /// <summary>
    /// Plays episode idx of _eps as a channel of Kind "ep", built from the series' logo and name.
    /// Out-of-range indexes do nothing except, in fullscreen, show "First episode" for negative
    /// values and "Last episode" otherwise. Example name: season 1, episode 5 gives "Show  ·
    /// S01E05  Title".
    /// </summary>
    void PlayEpisode(int idx)
    {
        if (_src == null || _epSeries == null || idx < 0 || idx >= _eps.Count)
        {
            if (_fs)
                _osd?.Flash(idx < 0 ? "First episode" : "Last episode", Host, 1800);
            return;
        }
        _epIdx = idx;
        var ep = _eps[idx];
        var c = new Channel
        {
            Kind = "ep",
            Id = ep.Id,
            Url = ep.Url,
            Logo = _epSeries.Logo,
            Group = _epSeries.Name,
            Name = $"{_epSeries.Name}  ·  S{ep.Season:00}E{ep.Number:00}  {ep.Title}",
        };
        c.Prepare(_src.Id);
        PlayChannel(c);
    }

    void OnEnded()
    {
        // Live streams ending are left to the engine; only on-demand items are handled.
        if (_cur == null || _cur.Kind == "live")
            return;
        // Passing true clears the saved position, so a finished item starts from the beginning
        // next time.
        SaveProgress(true);
        // Episodes advance to the next one in the list until the last episode is reached.
        if (_cur.Kind == "ep" && _epIdx + 1 < _eps.Count)
        {
            PlayEpisode(_epIdx + 1);
            return;
        }
        SetStatus("Finished", "MutedBrush");
    }

    /// <summary>
    /// Keeps resume positions in _s.Progress by FavKey. Finishing, or being within 45 s of the end,
    /// removes the entry. Positions under 10 s are not stored, and values within 4 s of the stored
    /// one are skipped to limit saves. Example: length 3,600,000 and time 3,570,000 leave 30 s, so
    /// the entry is removed. Time 600,000 against a saved 598,000 differs by 2 s, so nothing is
    /// written.
    /// </summary>
    void SaveProgress(bool finished = false)
    {
        if (_cur == null || _cur.Kind == "live" || _eng == null)
            return;
        long time = _eng.Time;
        long length = _eng.Length;
        string key = _cur.FavKey;
        if (finished || (length > 0 && length - time < 45000))
        {
            if (_s.Progress.Remove(key))
                _s.Save();
            return;
        }
        if (time < 10000)
            return;
        if (_s.Progress.TryGetValue(key, out var saved) && Math.Abs(saved - time) < 4000)
            return;
        _s.Progress[key] = time;
        _s.Save();
    }

    static string Fmt(long ms)
    {
        // Negative values are clamped to zero. Example: 3,725,000 ms gives "1:02:05", and 65,000
        // ms gives "1:05".
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>
    /// The slider runs from 0 to 1000. Example: 30,000 ms of 120,000 ms sets 250. While the user
    /// drags, the time label follows the thumb instead of the engine.
    /// </summary>
    void SeekTick(object? sender, EventArgs e)
    {
        if (_cur == null || _cur.Kind == "live" || _eng == null)
            return;
        long length = _eng.Length;
        long time = _eng.Time;
        if (length > 0 && !_seekDrag)
        {
            // Flags the change as programmatic so Seek_Changed does not turn it into a seek.
            _seekSet = true;
            SeekSlider.Value = Math.Min(1000, time * 1000.0 / length);
            _seekSet = false;
        }
        TimeNow.Text = Fmt(_seekDrag && length > 0 ? (long)(SeekSlider.Value / 1000 * length) : time);
        TimeTotal.Text = length > 0 ? Fmt(length) : "--:--";
        // Counts only on-demand ticks, so progress is saved about every 5 s of on-demand playback.
        if (++_tickN % 10 == 0)
            SaveProgress();
    }

    void Seek_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Handles clicks on the track. During a drag this returns, and the final position is
        // applied once in Seek_DragCompleted.
        if (_seekSet || _seekDrag || !_ready || _eng == null || _cur == null || _cur.Kind == "live")
            return;
        long length = _eng.Length;
        if (length > 0)
            _eng.SeekTo((long)(SeekSlider.Value / 1000 * length));
    }

    void Seek_DragStarted(object sender, DragStartedEventArgs e) => _seekDrag = true;

    void Seek_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _seekDrag = false;
        if (_eng == null || _cur == null || _cur.Kind == "live")
            return;
        long length = _eng.Length;
        if (length > 0)
            _eng.SeekTo((long)(SeekSlider.Value / 1000 * length));
    }

    /// <summary>
    /// The target is clamped to be no earlier than 0 and, when the length is known, no later than 1
    /// s before the end. Example: at 119,500 of 120,000 ms, +10,000 gives 119,000; at 5,000,
    /// −10,000 gives 0.
    /// </summary>
    void SeekBy(long deltaMs)
    {
        if (_eng == null || _cur == null || _cur.Kind == "live")
            return;
        long length = _eng.Length;
        long target = Math.Max(0, _eng.Time + deltaMs);
        if (length > 0)
            target = Math.Min(target, length - 1000);
        _eng.SeekTo(target);
        _osd?.Flash($"{(deltaMs < 0 ? "◀◀" : "▶▶")}  {Fmt(target)} / {(length > 0 ? Fmt(length) : "--:--")}", Host, 1200);
    }

    void AdjustVolume(int delta)
    {
        // Clamped to 0–100. Setting the slider raises Vol_Changed, which applies and stores the
        // value.
        int vol = (int)Math.Clamp(VolSlider.Value + delta, 0, 100);
        VolSlider.Value = vol;
        // Raising the volume while muted also unmutes.
        if (_s.Muted && delta > 0)
            Mute_Click(this, new RoutedEventArgs());
        _osd?.Flash($"🔊  Volume  {vol}%", Host, 1200);
    }

    /// <summary>
    /// Number entry works while browsing live channels or while a live channel plays. A fifth digit
    /// starts a new number. Example: keys 1, 2, 3 show "CH  123", which commits 1.5 s after the
    /// last key.
    /// </summary>
    void Digit(int d)
    {
        if (_kind != "live" && _cur?.Kind != "live")
            return;
        if (_digits.Length >= 4)
            _digits = "";
        _digits += d.ToString();
        _osd?.Flash("CH  " + _digits, Host, 1700);
        _digitTimer.Stop();
        _digitTimer.Start();
    }

    void CommitDigits()
    {
        // Parsing fails only on an empty buffer; at most four digits means an int cannot overflow.
        if (!int.TryParse(_digits, out int n))
            return;
        _digits = "";
        // Looks in the whole live list, not the filtered view, and takes the first channel with
        // that number.
        var live = _lists.TryGetValue("live", out var list) ? list : new List<Channel>();
        var c = live.FirstOrDefault(x => x.Number == n);
        if (c == null)
        {
            _osd?.Flash("No channel " + n, Host, 1200);
            return;
        }
        // The row is selected only when the live list is on screen and the channel passes the
        // current filter.
        if (_kind == "live" && _view.Contains(c))
        {
            ChList.SelectedItem = c;
            ChList.ScrollIntoView(c);
        }
        PlayChannel(c);
    }

    void OnEngine(PState st, int pct, string msg)
    {
        // Each state maps to a status line and colour. Live playback also notes the buffer length
        // when one is set.
        _state = st;
        switch (st)
        {
            case PState.Connecting:
                SetStatus("Connecting…", "AccentSolid");
                break;
            case PState.Buffering:
                SetStatus(_s.BufferSeconds > 0
                    ? $"Buffering {pct}%  ·  filling {_s.BufferSeconds}s buffer"
                    : $"Buffering {pct}%", "AccentSolid");
                break;
            case PState.Playing:
                if (_cur != null && _cur.Kind != "live")
                    SetStatus("▶ Playing", "GoodBrush");
                else
                    SetStatus(_s.BufferSeconds > 0 ? $"● LIVE  ·  {_s.BufferSeconds}s buffer" : "● LIVE", "GoodBrush");
                break;
            case PState.Paused:
                SetStatus("Paused", "MutedBrush");
                break;
            case PState.Reconnecting:
                SetStatus(msg, "AccentSolid");
                break;
            case PState.Failed:
                SetStatus("⚠ " + msg, "BadBrush");
                break;
            case PState.Idle:
                SetStatus("", "MutedBrush");
                break;
        }
        // The play button shows one glyph while paused and another in every other state.
        PlayBtn.Content = st == PState.Paused ? "\uE768" : "\uE769";
    }

    void SetStatus(string text, string brushKey)
    {
        StatusText.Text = text;
        StatusText.Foreground = (Brush)FindResource(brushKey);
    }

    /// <summary>
    /// Steps through episodes when an episode plays. Otherwise it steps through _liveView for live
    /// playback, or _view for other kinds, wrapping around. Example: with 10 items, index 9 and +1
    /// gives 0, and index 0 and −1 gives (0−1+10)%10 = 9. A current item not in the list jumps to
    /// the first or last entry.
    /// </summary>
    void Zap(int delta)
    {
        if (_cur?.Kind == "ep")
        {
            PlayEpisode(_epIdx + delta);
            return;
        }
        var list = _cur?.Kind == "live" ? _liveView : _view;
        if (list.Count == 0)
            return;
        int i = _cur == null ? -1 : list.IndexOf(_cur);
        i = i < 0 ? (delta > 0 ? 0 : list.Count - 1) : (i + delta + list.Count) % list.Count;
        var c = list[i];
        // The list selection follows only when zapping through the list on screen.
        if (list == _view)
        {
            ChList.SelectedItem = c;
            ChList.ScrollIntoView(c);
        }
        PlayChannel(c);
    }

    // ---- programme guide ----

    void QueueEpg()
    {
        _epgTimer.Stop();
        _epgTimer.Start();
    }

    /// <summary>
    /// Refreshes guide data for the live rows near the visible part of the list. The scroll offset
    /// and viewport are treated as 60 px per row, with one extra row before and three after.
    /// Example: offset 600 and viewport 480 give first 9 and count 11, covering rows 9–19.
    /// </summary>
    void EpgTick()
    {
        var src = _src;
        if (src == null || (_kind != "live" && _view.Count == 0))
            return;
        var sv = FindDescendant<ScrollViewer>(ChList);
        if (sv == null)
            return;
        int first = Math.Max(0, (int)(sv.VerticalOffset / 60) - 1);
        int count = (int)(sv.ViewportHeight / 60) + 3;
        foreach (var c in _view.Skip(first).Take(count))
        {
            // Only live channels with a guide id are considered. Each takes cached data, and a
            // fetch of two entries is started if Epg.Needs reports it.
            if (c.Kind != "live" || c.EpgId.Length == 0)
                continue;
            c.RefreshEpg(src.Id);
            if (Epg.Needs(src.Id, c.Id, 2))
                _ = FetchEpg(src, c, 2);
        }
    }

    /// <summary>
    /// Requests guide data and refreshes the channel once it arrives. The result is ignored if the
    /// request reports false or the active source has changed. The info panel is redrawn only when
    /// the channel is the one playing.
    /// </summary>
    async Task FetchEpg(SourceConfig src, Channel c, int limit)
    {
        if (!await Epg.RequestAsync(src, c.Id, limit, _epgCts.Token) || _src?.Id != src.Id)
            return;
        c.RefreshEpg(src.Id);
        if (_cur != null && _cur.FavKey == c.FavKey)
            UpdateInfo();
    }

    /// <summary>
    /// Fills the side info panel for the playing live channel: the current programme with its
    /// times, progress and description, then up to six upcoming entries. The panel is hidden when
    /// the sidebar is hidden, nothing live plays or there is no source. Channels without a guide id
    /// get an empty placeholder result.
    /// </summary>
    void UpdateInfo()
    {
        var c = _cur;
        var src = _src;
        if (_sideHidden || c == null || src == null || c.Kind != "live")
        {
            InfoPanel.Visibility = Visibility.Collapsed;
            return;
        }
        InfoPanel.Visibility = Visibility.Visible;
        InfoCh.Text = (c.Number > 0 ? c.Number + "   " : "") + c.Name;

        var nn = c.EpgId.Length > 0
            ? Epg.Get(src.Id, c.Id)
            : new Epg.NowNext(null, null, new List<Xtream.Prog>(), 0);
        c.RefreshEpg(src.Id);

        if (nn.Cur != null)
        {
            InfoNowTitle.Text = nn.Cur.Title;
            // Minutes left are rounded from seconds until the programme ends. Example: 1530 s is
            // 25.5 min, which Math.Round's default round-half-to-even turns into 26.
            int left = Math.Max(0, (int)Math.Round((nn.Cur.End - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 60.0));
            InfoNowTime.Text = $"{Epg.Hm(nn.Cur.Start)} – {Epg.Hm(nn.Cur.End)}   ·   {left} min left";
            InfoPb.Value = nn.Pct;
            InfoPb.Visibility = Visibility.Visible;
            InfoDesc.Text = nn.Cur.Desc;
        }
        else
        {
            InfoNowTitle.Text = c.EpgId.Length > 0 ? "No programme information right now" : "This channel has no programme guide";
            InfoNowTime.Text = "";
            InfoPb.Visibility = Visibility.Collapsed;
            InfoDesc.Text = "";
        }

        InfoNext.Children.Clear();
        // When there is a current programme the first list entry is skipped, so the upcoming rows
        // start after it.
        foreach (var p in nn.List.Skip(nn.Cur != null ? 1 : 0).Take(6))
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var time = new TextBlock
            {
                Text = Epg.Hm(p.Start),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("AccentSolid"),
            };
            var title = new TextBlock { Text = p.Title, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(title, 1);
            row.Children.Add(time);
            row.Children.Add(title);
            InfoNext.Children.Add(row);
        }

        // Asks for a longer guide list of eight entries for the playing channel than EpgTick does
        // for list rows.
        if (c.EpgId.Length > 0 && Epg.Needs(src.Id, c.Id, 8))
            _ = FetchEpg(src, c, 8);
    }

    // ---- list interaction ----

    void PlaySelected()
    {
        if (ChList.SelectedItem is not Channel c)
            return;
        // Pressing Enter on the live channel already playing hides the sidebar instead of
        // restarting the stream.
        if (c.Kind == "live" && _cur?.FavKey == c.FavKey && !_sideHidden)
        {
            SetSidebar(false);
            return;
        }
        Activate(c);
    }

    void TogglePause() => _eng?.TogglePause();

    void ChList_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks on buttons inside a row, such as the star, are left to those buttons.
        if (e.OriginalSource is not DependencyObject src || FindAncestor<Button>(src) != null)
            return;
        if (FindAncestor<ListBoxItem>(src)?.DataContext is not Channel c)
            return;
        ChList.SelectedItem = c;
        // A single click activates the row. A double click on a live row, whose first click
        // already started it, hides the sidebar and plays only if the channel changed meanwhile.
        // Double clicks on other kinds do nothing further.
        if (e.ClickCount >= 2 && c.Kind == "live")
        {
            if (_cur?.FavKey != c.FavKey)
                Activate(c);
            SetSidebar(false);
            return;
        }
        if (e.ClickCount < 2)
            Activate(c);
    }

    void ChList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            PlaySelected();
            e.Handled = true;
        }
    }

    void Star_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not Channel c)
            return;
        // Toggles the flag and keeps _s.Favorites in step by FavKey. The list is refreshed only
        // when the favourites tab could lose or gain the row.
        c.IsFavorite = !c.IsFavorite;
        if (c.IsFavorite)
            _s.Favorites.Add(c.FavKey);
        else
            _s.Favorites.Remove(c.FavKey);
        _s.Save();
        if (TabFav.IsChecked == true)
            ApplyFilter();
    }

    void Prev_Click(object s, RoutedEventArgs e) => Zap(-1);
    void Next_Click(object s, RoutedEventArgs e) => Zap(1);
    void PlayPause_Click(object s, RoutedEventArgs e) => TogglePause();
    void Reload_Click(object s, RoutedEventArgs e) => _eng?.Reload(null);
    void Fullscreen_Click(object s, RoutedEventArgs e) => ToggleFullscreen();
    /// <summary>
    /// Passing the current hidden state flips the sidebar.
    /// </summary>
    void ToggleList_Click(object s, RoutedEventArgs e) => SetSidebar(_sideHidden);

    void Refresh_Click(object s, RoutedEventArgs e)
    {
        if (_src == null)
            return;
        // Live lists and M3U sources reload the whole source, because an M3U delivers all kinds at
        // once. Other kinds reload only themselves.
        if (_kind == "live" || _src.Kind == "m3u")
        {
            _ = ActivateSourceAsync(_src, true);
            return;
        }
        _ = LoadKindAsync(_kind, true);
    }

    void AddSource_Click(object s, RoutedEventArgs e) => OpenSourceDialog(null);
    void Gear_Click(object s, RoutedEventArgs e) => ShowGearMenu();

    void Mute_Click(object s, RoutedEventArgs e)
    {
        // Toggles and stores the mute state, applying it to the engine when there is one. The OSD
        // flash appears only when muting.
        _s.Muted = !_s.Muted;
        if (_eng != null)
            _eng.Mute = _s.Muted;
        UpdateMuteIcon();
        _s.Save();
        if (_s.Muted)
            _osd?.Flash("🔇  Muted", Host, 1200);
    }

    void Vol_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignored until loaded, because the constructor's assignment of the saved volume raises
        // this event.
        if (!_ready)
            return;
        _s.Volume = (int)e.NewValue;
        if (_eng != null)
            _eng.Volume = _s.Volume;
        UpdateMuteIcon();
    }

    void UpdateMuteIcon()
    {
        if (MuteBtn == null)
            return;
        // Shows the muted glyph when muted or when the volume is zero.
        MuteBtn.Content = _s.Muted || _s.Volume == 0 ? "\uE74F" : "\uE767";
    }

    void UpdateBufLabel()
    {
        // A zero buffer is labelled "live".
        BufLabel.Text = _s.BufferSeconds == 0 ? "live" : _s.BufferSeconds + "s";
    }

    // ---- menus ----

    static MenuItem Item(string header, Action act, bool check = false, bool enabled = true)
    {
        // Builds a menu entry that runs act on click, optionally checked or disabled.
        var mi = new MenuItem { Header = header, IsChecked = check, IsEnabled = enabled };
        mi.Click += (_, _) => act();
        return mi;
    }

    /// <summary>
    /// A disabled, bold entry used as a heading inside menus.
    /// </summary>
    static MenuItem Section(string text) => new()
    {
        Header = text,
        IsEnabled = false,
        FontWeight = FontWeights.SemiBold,
        FontSize = 11,
    };

    static void Show(ContextMenu cm, FrameworkElement target, PlacementMode mode)
    {
        cm.PlacementTarget = target;
        cm.Placement = mode;
        cm.IsOpen = true;
    }

    static void ShowAboveRightAligned(ContextMenu cm, FrameworkElement target)
    {
        cm.PlacementTarget = target;
        cm.Placement = PlacementMode.Custom;
        // Two candidate positions with the right edges aligned: 4 px above the target, and 4 px
        // below it as the fallback when the first does not fit on screen.
        cm.CustomPopupPlacementCallback = (popup, targetSize, _) => new[]
        {
            new CustomPopupPlacement(new Point(targetSize.Width - popup.Width, -popup.Height - 4), PopupPrimaryAxis.None),
            new CustomPopupPlacement(new Point(targetSize.Width - popup.Width, targetSize.Height + 4), PopupPrimaryAxis.None),
        };
        cm.IsOpen = true;
    }

    /// <summary>
    /// Builds the gear menu each time it opens, so the checks show the current buffer, audio track,
    /// aspect ratio and window options.
    /// </summary>
    void ShowGearMenu()
    {
        var menu = new ContextMenu();

        menu.Items.Add(Section("BUFFER  (live delay – 0 = fastest)"));
        foreach (int secs in BufferChoices)
        {
            string label = secs switch
            {
                0 => "Off – lowest delay",
                3 => "3 seconds – fast zapping",
                30 => "30 seconds – most stable",
                _ => secs + " seconds",
            };
            int value = secs;
            menu.Items.Add(Item(label, () => SetBuffer(value), _s.BufferSeconds == secs));
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(Section("AUDIO TRACK"));
        // Audio tracks come from the engine's player. They are listed as "(none yet)" before any
        // are reported or when there is no engine.
        TrackDescription[]? tracks = _eng?.Mp.AudioTrackDescription;
        if (tracks == null || tracks.Length == 0)
        {
            menu.Items.Add(Item("(none yet)", () => { }, false, false));
        }
        else
        {
            int current = _eng!.Mp.AudioTrack;
            foreach (var t in tracks)
            {
                int id = t.Id;
                menu.Items.Add(Item(t.Name ?? "Track " + id, () => _eng!.Mp.SetAudioTrack(id), id == current));
            }
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(Section("ASPECT RATIO"));
        // A null ratio stands for the engine default. The choice is applied to the player and kept
        // in _aspect for the checkmark.
        foreach (var (label, ratio) in new (string Label, string? Ratio)[] { ("Default", null), ("16:9", "16:9"), ("4:3", "4:3"), ("21:9", "21:9") })
        {
            string? value = ratio;
            menu.Items.Add(Item(label, () =>
            {
                _aspect = value;
                if (_eng != null)
                    _eng.Mp.AspectRatio = value;
            }, _aspect == ratio));
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Always on top", () =>
        {
            Topmost = !Topmost;
            _s.AlwaysOnTop = Topmost;
            _s.Save();
        }, Topmost));
        menu.Items.Add(Item("Resume last channel on start", () =>
        {
            _s.AutoPlayLast = !_s.AutoPlayLast;
            _s.Save();
        }, _s.AutoPlayLast));

        ShowAboveRightAligned(menu, GearBtn);
    }

    void SetBuffer(int seconds)
    {
        // The new length is stored and, if something is loaded, applied by reloading the stream.
        _s.BufferSeconds = seconds;
        _s.Save();
        UpdateBufLabel();
        if (_cur != null)
            _eng?.Reload(seconds);
    }

    void MenuBtn_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        menu.Items.Add(Item("Add source…  (Xtream / M3U / QR)", () => OpenSourceDialog(null)));
        if (_src != null)
        {
            menu.Items.Add(Item("Edit “" + _src.Display + "”…", () => OpenSourceDialog(_src)));
            menu.Items.Add(Item("Refresh channels", () => _ = ActivateSourceAsync(_src!, true)));
            menu.Items.Add(Item("Account info", () =>
                MessageBox.Show(this, string.IsNullOrEmpty(_src!.LastInfo) ? "No information yet." : _src.LastInfo,
                    _src.Display, MessageBoxButton.OK, MessageBoxImage.Information)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Remove “" + _src.Display + "”", RemoveCurrentSource));
        }
        menu.Items.Add(new Separator());
        // Opens the settings directory in Explorer. Launch errors are ignored.
        menu.Items.Add(Item("Open data folder", () =>
        {
            try { System.Diagnostics.Process.Start("explorer.exe", Settings.Dir); }
            catch { }
        }));
        menu.Items.Add(Item("Check for updates  (v" + Updater.CurrentText + ")", () => _ = CheckUpdateAsync(true)));
        Show(menu, MenuBtn, PlacementMode.Bottom);
    }

    /// <summary>
    /// After confirmation, stops playback, deletes the source's cache, removes it from settings and
    /// makes the first remaining source active. It then reloads that source, or opens the
    /// add-source dialog when none remain.
    /// </summary>
    void RemoveCurrentSource()
    {
        if (_src == null)
            return;
        if (MessageBox.Show(this, "Remove “" + _src.Display + "” from this app?", "BeastXtreamPlayer",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _loadCts?.Cancel();
        _eng?.Stop();
        _cur = null;
        NowName.Text = "Nothing playing";
        ChannelCache.Delete(_src.Id);
        _s.Sources.RemoveAll(x => x.Id == _src.Id);
        _src = _s.Sources.FirstOrDefault();
        _s.ActiveSourceId = _src?.Id ?? "";
        _s.Save();
        FillSources();
        _lists.Clear();
        ResetKind();
        // Clears the lists so no channels of the removed source remain on screen.
        SetLoaded(new List<Channel>());
        if (_src != null)
        {
            _ = ActivateSourceAsync(_src, false);
            return;
        }
        OpenSourceDialog(null);
    }

    /// <summary>
    /// The dialog returns a configuration along with data it has already loaded. An entry with the
    /// same Id is replaced, otherwise a new one is added. The data is cached and shown directly,
    /// without another network load.
    /// </summary>
    void OpenSourceDialog(SourceConfig? edit)
    {
        var dlg = new SourceWindow(edit) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.Result == null || dlg.Data == null)
            return;

        var cfg = dlg.Result;
        cfg.UserAgent = dlg.Data.UserAgent;
        cfg.LastInfo = dlg.Data.Info;
        int i = _s.Sources.FindIndex(x => x.Id == cfg.Id);
        if (i >= 0)
            _s.Sources[i] = cfg;
        else
            _s.Sources.Add(cfg);
        _s.ActiveSourceId = cfg.Id;
        _s.Save();

        _loadCts?.Cancel();
        _src = cfg;
        ChannelCache.Save(cfg.Id, dlg.Data.Channels, "live");
        FillSources();
        _lists.Clear();
        ResetKind();
        SetLoaded(dlg.Data.Channels);
        SetStatus(cfg.LastInfo, "MutedBrush");
        PaintWelcome("Click a channel to start");
        // Blocks a later AutoResume, so adding or editing a source does not start the last
        // channel.
        _resumed = true;
    }

    // ---- layout ----

    void SetSidebar(bool visible)
    {
        // Showing restores the 260–900 video column and the sidebar column, and moves the star row
        // so the info panel has room. Hiding lets the video fill the window and collapses the info
        // panel.
        if (visible)
        {
            VideoCol.MinWidth = 260;
            VideoCol.MaxWidth = 900;
            VideoCol.Width = new GridLength(Math.Clamp(_s.SidebarWidth, 260, 900));
            SplitCol.Width = new GridLength(4);
            SideCol.MinWidth = 380;
            SideCol.Width = new GridLength(1, GridUnitType.Star);
            Sidebar.Visibility = Visibility.Visible;
            Splitter.Visibility = Visibility.Visible;
            VRow0.Height = GridLength.Auto;
            VRow1.Height = new GridLength(1, GridUnitType.Star);
            _sideHidden = false;
            FitPreview();
            UpdateInfo();
            if (_cur != null && _view.Contains(_cur))
                ChList.ScrollIntoView(_cur);
            QueueEpg();
            return;
        }

        // The width is recorded only while the sidebar is still visible, so the full-width video
        // column is never saved as the sidebar width.
        if (VideoCol.ActualWidth > 100 && !_sideHidden)
            _s.SidebarWidth = VideoCol.ActualWidth;
        SideCol.MinWidth = 0;
        SideCol.Width = new GridLength(0);
        VideoCol.MinWidth = 0;
        VideoCol.MaxWidth = double.PositiveInfinity;
        VideoCol.Width = new GridLength(1, GridUnitType.Star);
        SplitCol.Width = new GridLength(0);
        Sidebar.Visibility = Visibility.Collapsed;
        Splitter.Visibility = Visibility.Collapsed;
        VRow0.Height = new GridLength(1, GridUnitType.Star);
        VRow1.Height = GridLength.Auto;
        _sideHidden = true;
        // NaN lets the host fill its row instead of keeping the 16:9 preview height.
        Host.Height = double.NaN;
        InfoPanel.Visibility = Visibility.Collapsed;
    }

    void FitPreview()
    {
        // Sizes the preview to 16:9 of the video area's width. Example: 640 px wide gives 360 px
        // high. Widths of 50 px or less are skipped as not laid out yet.
        if (_sideHidden)
        {
            Host.Height = double.NaN;
            return;
        }
        double w = VideoArea.ActualWidth;
        if (w > 50)
            Host.Height = Math.Round(w * 9 / 16);
    }

    void ToggleFullscreen()
    {
        if (!_fs)
        {
            _prevStyle = WindowStyle;
            _prevResize = ResizeMode;
            _prevState = WindowState;
            _sideWasHidden = _sideHidden;
            // The window returns to Normal before the style change and then maximizes again, so
            // the borderless maximized size is recalculated.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            SetSidebar(false);
            Bar.Visibility = Visibility.Collapsed;
            FsBtn.Content = "\uE73F";
            _fs = true;
            Focus();
            return;
        }
        // Leaving fullscreen restores the saved window state and the sidebar as it was before
        // entering.
        Bar.Visibility = Visibility.Visible;
        WindowStyle = _prevStyle;
        ResizeMode = _prevResize;
        WindowState = _prevState;
        SetSidebar(!_sideWasHidden);
        FsBtn.Content = "\uE740";
        _fs = false;
    }

    // ---- keyboard ----

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Key handling order matters: Ctrl+F and Escape are checked first, then a focused text box
        // keeps typing except for Up, Down and Enter, and only then do player shortcuts apply.
        // Unhandled keys return without setting Handled.
        bool inText = Keyboard.FocusedElement is TextBox;
        bool inList = Keyboard.FocusedElement is ListBoxItem or ListBox;

        // Ctrl+F is matched before the plain F fullscreen shortcut below.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (_sideHidden)
                SetSidebar(true);
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }

        // Escape leaves fullscreen first, then clears the search, then shows the sidebar. When
        // none applies, the key is left unhandled.
        if (e.Key == Key.Escape)
        {
            if (_fs)
            {
                ToggleFullscreen();
                e.Handled = true;
                return;
            }
            if (inText)
            {
                SearchBox.Clear();
                ChList.Focus();
                e.Handled = true;
                return;
            }
            if (_sideHidden)
            {
                SetSidebar(true);
                e.Handled = true;
            }
            return;
        }

        // Up, Down and Enter in the search box move through and play the list without leaving the
        // box.
        if (inText)
        {
            if (e.Key == Key.Down)
            {
                MoveSel(1);
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                MoveSel(-1);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                PlaySelected();
                e.Handled = true;
            }
            return;
        }

        bool onDemand = _cur != null && _cur.Kind != "live";
        switch (e.Key)
        {
            case Key.Space:
                TogglePause();
                break;
            case Key.Tab:
                SetSidebar(_sideHidden);
                break;
            // In windowed mode a focused list keeps Up and Down for its own navigation. Otherwise
            // they change volume for on-demand items and zap for live ones.
            case Key.Up:
                if (!_fs && inList)
                    return;
                if (onDemand)
                    AdjustVolume(5);
                else
                    Zap(-1);
                break;
            case Key.Down:
                if (!_fs && inList)
                    return;
                if (onDemand)
                    AdjustVolume(-5);
                else
                    Zap(1);
                break;
            case Key.PageUp:
                Zap(-1);
                break;
            case Key.PageDown:
                Zap(1);
                break;
            // Left and Right seek 10 s, or 60 s with Shift, for on-demand items, and adjust volume
            // for live ones.
            case Key.Left:
                if (onDemand)
                    SeekBy(Keyboard.Modifiers == ModifierKeys.Shift ? -60000 : -10000);
                else
                    AdjustVolume(-5);
                break;
            case Key.Right:
                if (onDemand)
                    SeekBy(Keyboard.Modifiers == ModifierKeys.Shift ? 60000 : 10000);
                else
                    AdjustVolume(5);
                break;
            case Key.F:
            case Key.F11:
                ToggleFullscreen();
                break;
            case Key.M:
                Mute_Click(this, e);
                break;
            case Key.R:
                _eng?.Reload(null);
                break;
            case Key.VolumeUp:
                AdjustVolume(5);
                break;
            case Key.VolumeDown:
                AdjustVolume(-5);
                break;
            case Key.MediaNextTrack:
                Zap(1);
                break;
            case Key.MediaPreviousTrack:
                Zap(-1);
                break;
            // Top-row and numpad digits both map to 0–9 by subtracting the first key of their
            // range.
            case >= Key.D0 and <= Key.D9:
                Digit(e.Key - Key.D0);
                break;
            case >= Key.NumPad0 and <= Key.NumPad9:
                Digit(e.Key - Key.NumPad0);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    void MoveSel(int delta)
    {
        if (_view.Count == 0)
            return;
        // The selection moves within the view and stops at the first and last rows.
        ChList.SelectedIndex = Math.Clamp(ChList.SelectedIndex + delta, 0, _view.Count - 1);
        ChList.ScrollIntoView(ChList.SelectedItem);
    }

    // ---- idle picture ----

    void PaintWelcome(string text)
    {
        // Draws the idle picture shown in the video panel: the logo scaled to 520 px wide and
        // centred on a 640×320 bitmap, with the message centred below it. Example: a 1040×260 logo
        // is drawn 130 px high, so the text sits at y = 206.
        try
        {
            using var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/logo-wordmark.png")).Stream;
            using var logo = Drawing.Image.FromStream(stream);
            var bmp = new Drawing.Bitmap(640, 320);
            using (var g = Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(Drawing.Color.FromArgb(8, 9, 12));
                g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.TextRenderingHint = Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                int w = 520;
                int h = logo.Height * w / logo.Width;
                g.DrawImage(logo, (640 - w) / 2, 50, w, h);
                using var font = new Drawing.Font("Segoe UI", 11f);
                using var brush = new Drawing.SolidBrush(Drawing.Color.FromArgb(139, 145, 165));
                var size = g.MeasureString(text, font);
                // The x position is kept at 4 or more, so text wider than the bitmap starts at the
                // left edge.
                g.DrawString(text, font, brush, Math.Max(4f, (640f - size.Width) / 2f), 50 + h + 26);
            }
            // The previous bitmap is disposed only after the new one is assigned, so the panel
            // never refers to a disposed image.
            var old = _panel.BackgroundImage;
            _panel.BackgroundImageLayout = WinForms.ImageLayout.Zoom;
            _panel.BackgroundImage = bmp;
            old?.Dispose();
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the panel keeps whatever image it had.
            App.Log(ex.ToString());
        }
    }
}
