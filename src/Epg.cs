using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static BeastXtreamPlayer.Xtream;

namespace BeastXtreamPlayer;

/// <summary>
/// The programme guide of the channels on screen, asked for one channel at a time from the
/// provider's short guide and kept in memory.
/// </summary>
internal static class Epg
{
    /// <summary>The programme on now, the one after it, everything not yet over, and how far in now is (0–100).</summary>
    public sealed record NowNext(Prog? Cur, Prog? Next, List<Prog> List, double Pct);

    sealed record Entry(List<Prog> Progs, int Limit, DateTime At);

    // An answer that holds fewer programmes than were asked for is all the provider has; it is
    // not asked again for this long.
    static readonly TimeSpan Retry = TimeSpan.FromMinutes(10);

    static readonly ConcurrentDictionary<string, Entry> Cache = new();
    static readonly ConcurrentDictionary<string, byte> Pending = new();

    static string Key(string sourceId, string channelId) => sourceId + ":" + channelId;
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static NowNext Get(string sourceId, string channelId)
    {
        if (!Cache.TryGetValue(Key(sourceId, channelId), out var e))
            return new NowNext(null, null, new List<Prog>(), 0);
        long now = Now;
        var list = e.Progs.Where(p => p.End > now).ToList();
        var cur = list.FirstOrDefault(p => p.Start <= now);
        var next = list.FirstOrDefault(p => p.Start > now);
        double pct = cur == null ? 0 : Math.Clamp((now - cur.Start) * 100.0 / (cur.End - cur.Start), 0, 100);
        return new NowNext(cur, next, list, pct);
    }

    /// <summary>
    /// False while a request for the channel is under way, and while its answer still covers the
    /// next limit programmes (or was all the provider had, for a while).
    /// </summary>
    public static bool Needs(string sourceId, string channelId, int limit)
    {
        var key = Key(sourceId, channelId);
        if (Pending.ContainsKey(key)) return false;
        if (!Cache.TryGetValue(key, out var e)) return true;
        long now = Now;
        if (e.Progs.Count(p => p.End > now) >= limit) return false;
        return !(e.Limit >= limit && DateTime.UtcNow - e.At < Retry);
    }

    /// <summary>
    /// Asks the provider for the channel's next limit programmes; true when an answer came. An
    /// M3U source has no guide API and gives false at once, as does a failed request.
    /// </summary>
    public static async Task<bool> RequestAsync(SourceConfig src, string channelId, int limit, CancellationToken ct)
    {
        if (src.Kind != "xtream") return false;
        var key = Key(src.Id, channelId);
        if (!Pending.TryAdd(key, 0)) return false;
        try
        {
            var progs = await GetShortEpgAsync(src, channelId, limit, ct).ConfigureAwait(false);
            Cache[key] = new Entry(progs, limit, DateTime.UtcNow);
            return true;
        }
        catch { return false; }
        finally { Pending.TryRemove(key, out _); }
    }

    /// <summary>Unix seconds as local "HH:mm".</summary>
    public static string Hm(long unixSeconds) => DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime.ToString("HH:mm");
}
