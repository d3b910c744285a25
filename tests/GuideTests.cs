/*
 * Asks the guide for one channel of the test source and checks the result. While a request is
 * under way, the channel does not need another one. The list begins with the programme on now, and
 * a later request for more programmes than are held goes out again.
 */
using static BeastXtreamPlayer.Tests.TestSetup;

namespace BeastXtreamPlayer.Tests;

// The guide as EpgTick, FetchEpg and UpdateInfo use it.
public class GuideTests
{
    [Fact]
    public async Task A_channels_now_next_and_percent()
    {
        var src = Xtream();
        var ch = new Channel { Id = "101", EpgId = "news1.uk" };
        ch.Prepare(src.Id);
        Assert.True(Epg.Needs(src.Id, "101", 2));
        var asking = Epg.RequestAsync(src, "101", 2, CancellationToken.None);
        Assert.False(Epg.Needs(src.Id, "101", 2));          // a request is under way
        Assert.True(await asking);

        var nn = Epg.Get(src.Id, "101");
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Assert.NotNull(nn.Cur);
        Assert.NotNull(nn.Next);
        Assert.InRange(now, nn.Cur!.Start, nn.Cur.End);
        Assert.Equal(nn.Cur.End, nn.Next!.Start);
        Assert.Contains(nn.Cur.Title, new[] { "Morning News", "Weather Hour", "Talk Time", "Evening News" });
        // Pct is compared after rounding to a whole number: a programme from 09:00 to 10:00, seen
        // at 09:15, gives 25.
        Assert.Equal((now - nn.Cur.Start) * 100.0 / (nn.Cur.End - nn.Cur.Start), nn.Pct, 0);
        Assert.Same(nn.Cur, nn.List[0]);

        ch.RefreshEpg(src.Id);
        Assert.Equal((nn.Cur.Title, Epg.Hm(nn.Cur.Start), true), (ch.NowTitle, ch.NowTime, ch.HasEpg));

        // Two programmes cover the list row but not the info panel's schedule of eight.
        Assert.False(Epg.Needs(src.Id, "101", 2));
        Assert.True(Epg.Needs(src.Id, "101", 8));
        Assert.True(await Epg.RequestAsync(src, "101", 8, CancellationToken.None));
        Assert.Equal(8, Epg.Get(src.Id, "101").List.Count);
    }

    [Fact]
    public async Task An_empty_guide_is_kept_for_a_while_and_an_m3u_source_has_none()
    {
        var src = Xtream();
        // The request for 103 succeeds yet brings no programme, and Needs stays false afterwards,
        // so the empty answer is held rather than asked for again at once.
        Assert.True(await Epg.RequestAsync(src, "103", 2, CancellationToken.None));
        Assert.Null(Epg.Get(src.Id, "103").Cur);
        Assert.False(Epg.Needs(src.Id, "103", 2));

        var m3u = new SourceConfig { Kind = "m3u", Url = Stub.Url + "/playlist.m3u" };
        // A playlist source gets false from the request, and there is nothing for the guide to
        // hold.
        Assert.False(await Epg.RequestAsync(m3u, "101", 2, CancellationToken.None));
    }
}
