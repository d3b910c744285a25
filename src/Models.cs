using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace BeastXtreamPlayer;

// One row of the channel list. INotifyPropertyChanged because the now/next line updates
// live while the list is on screen, and one row should not redraw 40,000 of them.
public sealed class Channel : INotifyPropertyChanged
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Group { get; set; } = "";
    public string Logo { get; set; } = "";
    public string EpgId { get; set; } = "";
    public string Kind { get; set; } = "live";      // "live" | "vod" | "ep"
    public int Order { get; set; }                  // provider's own ordering
    public string Year { get; set; } = "";
    public double Rating { get; set; }
    public long Added { get; set; }
    public string Plot { get; set; } = "";
    public int Number { get; set; }
    [JsonIgnore] public string SortKey { get; set; } = "";
    [JsonIgnore] public string GroupKey { get; set; } = "";
    [JsonIgnore] public string Search { get; set; } = "";     // fold(name + group)
    [JsonIgnore] public string FavKey { get; set; } = "";     // sourceId + ":" + Id

    bool _fav;
    [JsonIgnore] public bool IsFavorite { get => _fav; set { if (_fav != value) { _fav = value; Raise(nameof(IsFavorite)); } } }
    bool _playing;
    [JsonIgnore] public bool IsPlaying { get => _playing; set { if (_playing != value) { _playing = value; Raise(nameof(IsPlaying)); } } }

    string _nowTitle = "", _nowTime = "";
    double _pct;
    bool _hasEpg;

    // Derived from the schedule cache.
    [JsonIgnore] public bool HasEpg { get => _hasEpg; private set { if (_hasEpg != value) { _hasEpg = value; Raise(nameof(HasEpg)); Raise(nameof(Line2)); } } }
    /// <summary>
    /// A change of 0.4 or less is ignored and nothing is raised, so the small steps each refresh
    /// makes do not redraw every row. The stored value can lag the real one by up to that much.
    /// </summary>
    [JsonIgnore] public double EpgPct { get => _pct; private set { if (Math.Abs(_pct - value) > 0.4) { _pct = value; Raise(nameof(EpgPct)); } } }
    [JsonIgnore] public string NowTitle { get => _nowTitle; private set { if (_nowTitle != value) { _nowTitle = value; Raise(nameof(NowTitle)); Raise(nameof(Line2)); } } }
    [JsonIgnore] public string NowTime { get => _nowTime; private set { if (_nowTime != value) { _nowTime = value; Raise(nameof(NowTime)); Raise(nameof(Line2)); } } }

    // What the row shows under the channel name. Live rows get now/next; VOD and series
    // rows have no EPG and show year/rating/genre instead.
    [JsonIgnore] public string Line2 => _hasEpg ? _nowTime + "   " + _nowTitle : Subtitle;
    /// <summary>
    /// Live and episode rows show only the group. Other rows drop empty parts and a zero rating, so
    /// Year "2019", Rating 7.8 and Group "Drama" give "2019  ·  ★ 7.8  ·  Drama". The rating is
    /// formatted with the current culture's decimal separator.
    /// </summary>
    [JsonIgnore] public string Subtitle =>
        (Kind == "live" || Kind == "ep") ? Group
        : string.Join("  ·  ", new[] { Year, Rating > 0 ? "★ " + Rating.ToString("0.0") : "", Group }.Where(x => !string.IsNullOrEmpty(x)));

    public void RefreshEpg(string sourceId)
    {
        // Rows that are not live, or have no EpgId, return here with their previous EPG fields
        // untouched.
        if (Kind != "live" || EpgId.Length == 0) return;
        var ne = Epg.Get(sourceId, Id);
        if (ne.Cur != null) { NowTitle = ne.Cur.Title; NowTime = Epg.Hm(ne.Cur.Start); EpgPct = ne.Pct; HasEpg = true; }
        else { HasEpg = false; NowTitle = ""; NowTime = ""; }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>
    /// Must run after every load from JSON or the cache, because the JsonIgnore keys come back
    /// empty and sorting, search and favourites depend on them.
    /// </summary>
    public void Prepare(string sourceId)
    {
        SortKey = Util.SortKey(Name);
        GroupKey = Util.SortKey(Group);
        Search = Util.Fold(Name + " " + Group);
        // Live keys are "sourceId:id", the same form LastChannelKey uses. Other kinds insert the
        // kind, so a film and an episode sharing Id "123" on source "a1" become "a1:vod:123" and
        // "a1:ep:123" and stay separate favourites.
        FavKey = Kind == "live" ? sourceId + ":" + Id : sourceId + ":" + Kind + ":" + Id;
    }
}

public sealed class SourceConfig
{
    /// <summary>
    /// The first 10 hex characters of a new GUID. This id ends up in cache file names and favourite
    /// keys, so it must not change once saved.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Name { get; set; } = "";          // user-chosen label; falls back to the id
    public string Kind { get; set; } = "xtream";    // "xtream" | "m3u"
    public string Server { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Url { get; set; } = "";           // raw m3u url when Kind == "m3u"
    public string Format { get; set; } = "ts";
    public string UserAgent { get; set; } = "";
    public string LastInfo { get; set; } = "";      // "1234 channels" shown on reopen
    [JsonIgnore] public string Display => string.IsNullOrWhiteSpace(Name) ? Id : Name;
    public override string ToString() => Display;
}

public sealed class Settings
{
    static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };
    public int Version { get; set; }
    public List<SourceConfig> Sources { get; set; } = new();
    public string ActiveSourceId { get; set; } = "";
    public int Volume { get; set; } = 80;
    public int BufferSeconds { get; set; } = 0;      // 0 = lowest latency; 1-2 smooths bad links
    public bool Muted { get; set; }
    public string Sort { get; set; } = "group";      // "group" | "name" | "num" for live
    public string SortOther { get; set; } = "added"; // "added" | "name" | "rating" for films/series
    public bool AlwaysOnTop { get; set; }
    public string Kind { get; set; } = "live";      // last view: "live" | "vod" | "series" | "fav"
    public Dictionary<string, long> Progress { get; set; } = new();    // "sourceId:kind:itemId" · seconds watched
    public HashSet<string> Favorites { get; set; } = new();
    public List<string> Recent { get; set; } = new();
    public string LastChannelKey { get; set; } = "";   // "sourceId:id" - resume on launch
    public bool AutoPlayLast { get; set; } = true;
    public double SidebarWidth { get; set; } = 440;   // channel-list pane, px. Remembered.
    public double WinW { get; set; } = 1080;
    public double WinH { get; set; } = 640;
    public string SkipVersion { get; set; } = "";   // dismissed update prompt
    public long LastUpdateCheck { get; set; }

    /// <summary>
    /// The folder is created on every read, so callers can write into it without checking first.
    /// </summary>
    public static string Dir
    {
        get
        {
            var d = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BeastXtreamPlayer");
            System.IO.Directory.CreateDirectory(d);
            return d;
        }
    }
    static string FilePath => System.IO.Path.Combine(Dir, "settings.json");
    bool _unreadable;   // settings.json is there but could not be read; Save keeps it first

    public static Settings Load()
    {
        var unreadable = false;
        try
        {
            if (System.IO.File.Exists(FilePath))
            {
                // A file holding JSON null gives defaults with Version 0, so both steps below
                // still apply to it.
                var s = System.Text.Json.JsonSerializer.Deserialize<Settings>(System.IO.File.ReadAllText(FilePath)) ?? new Settings();
                // Older settings files get the lowest-latency buffer once.
                if (s.Version < 2) { s.BufferSeconds = 0; s.Version = 2; }
                // The split is draggable now; give it its real default once.
                if (s.Version < 4) { s.SidebarWidth = 440; s.Version = 4; }
                return s;
            }
        }
        catch { unreadable = true; }
        // A missing or unreadable file lands here. It starts at the newest version so the one-time
        // resets never run on it. The next Save keeps an unreadable file as settings.json.bad before
        // it replaces it, and writes nothing while that file cannot be copied.
        return new Settings { Version = 4, SidebarWidth = 440, _unreadable = unreadable };
    }

    // Written to a sibling and moved into place, so an interrupted write cannot leave a
    // truncated settings.json behind.
    public void Save()
    {
        try
        {
            if (_unreadable && System.IO.File.Exists(FilePath)) System.IO.File.Copy(FilePath, FilePath + ".bad", overwrite: true);
            _unreadable = false;
            var tmp = FilePath + ".tmp";
            System.IO.File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this, Json));
            System.IO.File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }
    }
}

public static class ChannelCache
{
    static string PathFor(string id, string kind)
    {
        var d = System.IO.Path.Combine(Settings.Dir, "cache");
        System.IO.Directory.CreateDirectory(d);
        // Live lists use "id.json" and other kinds use "id.kind.json". Delete relies on exactly
        // these names.
        return System.IO.Path.Combine(d, kind == "live" ? id + ".json" : id + "." + kind + ".json");
    }
    public static void Save(string id, List<Channel> list, string kind = "live")
    { try { System.IO.File.WriteAllText(PathFor(id, kind), System.Text.Json.JsonSerializer.Serialize(list)); } catch { } }
    public static bool TryLoad(string id, out List<Channel> list, out DateTime stamp, string kind = "live")
    {
        list = new List<Channel>(); stamp = DateTime.MinValue;
        try
        {
            var f = PathFor(id, kind);
            if (!System.IO.File.Exists(f)) return false;
            stamp = System.IO.File.GetLastWriteTimeUtc(f);
            list = System.Text.Json.JsonSerializer.Deserialize<List<Channel>>(System.IO.File.ReadAllText(f)) ?? new();
            // An empty list counts as a miss, so an empty cache triggers a fresh download. The
            // stamp is set even then.
            return list.Count > 0;
        }
        catch { return false; }
    }
    /// <summary>
    /// Only these three kinds are removed, so any other kind passed to Save stays on disk.
    /// </summary>
    public static void Delete(string id) { foreach (var k in new[] { "live", "vod", "series" }) { try { System.IO.File.Delete(PathFor(id, k)); } catch { } } }
}
