/*
 * Tests adding a source by loading SourceConfig objects through SourceLoader.LoadAsync against the
 * shared provider from TestSetup. The cases cover Xtream logins, M3U links and files, turning
 * get.php links into Xtream sources, and the phone form server. Each test checks the returned
 * channels, Info text and UserAgent, or expects an exception with a user-facing message. The phone
 * test waits on PhoneInputServer's Received event through a TaskCompletionSource.
 */
using System.Net.Http;
using System.Text;
using static BeastXtreamPlayer.Tests.TestSetup;

namespace BeastXtreamPlayer.Tests;

// Adding a source, as SourceWindow.ConnectAsync and MainWindow.ActivateSourceAsync load it.
public class SourceTests
{
    /// <summary>
    /// Passes null as the second argument and a token that never cancels, so every load runs to
    /// completion or throws.
    /// </summary>
    static Task<LoadResult> Load(SourceConfig src) => SourceLoader.LoadAsync(src, null, CancellationToken.None);

    [Fact]
    public async Task Xtream_login_loads_live_channels_with_groups_numbers_and_addresses()
    {
        var src = Xtream();
        var r = await Load(src);
        Assert.Equal(8, r.Channels.Count);
        var news = r.Channels.Single(c => c.Id == "101");
        Assert.Equal(("News One HD", "UK | News", 1, "news1.uk", "live"), (news.Name, news.Group, news.Number, news.EpgId, news.Kind));
        Assert.Equal(Stub.Url + "/live/demo/demo/101.ts", news.Url);
        // The favourite key joins the source id and stream id with a colon, so the same stream id
        // in two sources gives two different keys.
        Assert.Equal(src.Id + ":101", news.FavKey);
        // Loose fields: a numeric string number, a category that names nothing.
        Assert.Equal(5, r.Channels.Single(c => c.Id == "105").Number);
        Assert.Equal("", r.Channels.Single(c => c.Id == "108").Group);
        Assert.StartsWith("8 channels", r.Info);
        Assert.Contains("expires", r.Info);
        Assert.NotEqual("", r.UserAgent);

        var hls = await Load(Xtream(format: "m3u8"));
        Assert.EndsWith("/live/demo/demo/101.m3u8", hls.Channels[0].Url);
    }

    [Fact]
    public async Task Xtream_refuses_a_wrong_or_expired_login_and_an_unreachable_server_with_a_message()
    {
        // A password of "nope" gives the wrong-login message, and the user "old" with password
        // "old" gives the expired-account message.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => Load(Xtream(pass: "nope")));
        Assert.Equal("Wrong username or password.", wrong.Message);
        var expired = await Assert.ThrowsAsync<InvalidOperationException>(() => Load(Xtream("old", "old")));
        Assert.StartsWith("This account expired on", expired.Message);
        var notXtream = new SourceConfig { Kind = "xtream", Server = Stub.Url + "/nothing", Username = "demo", Password = "demo" };
        // A server path that answers with no Xtream API surfaces the raw HttpRequestException, not
        // a friendly message.
        await Assert.ThrowsAsync<HttpRequestException>(() => Load(notXtream));
    }

    [Fact]
    public async Task M3u_link_is_split_by_kind_and_keeps_numbers_groups_and_ids()
    {
        var src = new SourceConfig { Kind = "m3u", Url = Stub.Url + "/playlist.m3u" };
        var r = await Load(src);
        var kinds = r.Channels.GroupBy(c => c.Kind).ToDictionary(g => g.Key, g => g.Count());
        // An M3U load keeps vod and series entries beside live ones, and 8 + 3 + 5 = 16 matches
        // the count in Info.
        Assert.Equal(new Dictionary<string, int> { ["live"] = 8, ["vod"] = 3, ["series"] = 5 }, kinds);
        var first = r.Channels[0];
        // Order is the zero-based position, while Number starts at 1.
        Assert.Equal(("News One HD", "UK | News", 1, 0), (first.Name, first.Group, first.Number, first.Order));
        // N0 formats with group separators from the current culture, so the expected text is built
        // the same way.
        Assert.Equal($"{16:N0} channels", r.Info);
        // The same playlist loaded again gives the same ids, so favourites survive a refresh.
        var again = await Load(src);
        Assert.Equal(r.Channels.Select(c => c.FavKey), again.Channels.Select(c => c.FavKey));
        Assert.Equal(r.Channels.Count, r.Channels.Select(c => c.Id).Distinct().Count());
    }

    [Fact]
    public async Task M3u_file_reads_attributes_and_an_empty_playlist_fails()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sports.m3u");
        // The file is written with a UTF-8 byte order mark, so the reader must accept it.
        File.WriteAllText(file, "#EXTM3U\n#EXTINF:-1 tvg-id=\"a.de\" tvg-logo=\"http://x/a.png\" group-title=\"DE: Sport\",Sport, live\nhttp://h/live/a.ts\n" +
                                "#EXTINF:-1,Film\nhttp://h/movie/u/p/9.mkv\n", new UTF8Encoding(true));
        var r = await Load(new SourceConfig { Kind = "m3u", Url = file });
        Assert.Equal(2, r.Channels.Count);
        var a = r.Channels[0];
        // The name is the text after the attribute list's comma, so "Sport, live" keeps its own
        // comma.
        Assert.Equal(("Sport, live", "DE: Sport", "a.de", "http://x/a.png", "live", 1), (a.Name, a.Group, a.EpgId, a.Logo, a.Kind, a.Number));
        // A /movie/ path is classed as vod.
        Assert.Equal("vod", r.Channels[1].Kind);
        Assert.Equal("", r.UserAgent);

        // A playlist with only the header yields no channels and must fail.
        File.WriteAllText(file, "#EXTM3U\n");
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => Load(new SourceConfig { Kind = "m3u", Url = file }));
        Assert.StartsWith("No channels found", e.Message);
    }

    [Fact]
    public async Task A_get_php_link_becomes_an_xtream_source()
    {
        Assert.True(BeastXtreamPlayer.Xtream.TryFromM3uUrl(Stub.Url + "/get.php?username=demo&password=demo&type=m3u_plus&output=m3u8", out var cfg));
        Assert.Equal(("xtream", Stub.Url, "demo", "demo", "m3u8"), (cfg.Kind, cfg.Server, cfg.Username, cfg.Password, cfg.Format));
        Assert.Equal(8, (await Load(cfg)).Channels.Count);
        Assert.False(BeastXtreamPlayer.Xtream.TryFromM3uUrl(Stub.Url + "/playlist.m3u", out _));
        // A get.php link without a password is not converted.
        Assert.False(BeastXtreamPlayer.Xtream.TryFromM3uUrl("http://h/get.php?username=demo", out _));
    }

    [Fact]
    public async Task A_source_sent_from_the_phone_form_reaches_Received()
    {
        using var phone = new PhoneInputServer();
        var got = new TaskCompletionSource<SourceConfig>();
        // TrySetResult means a second Received event cannot throw.
        phone.Received += c => got.TrySetResult(c);
        Assert.True(phone.Start(out var err), err);
        var url = new Uri(phone.Url);
        var local = $"http://127.0.0.1:{url.Port}{url.AbsolutePath}";
        using var http = new HttpClient();
        Task<HttpResponseMessage> Post(string form) => http.PostAsync(local + "/submit", new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded"));

        var form = await (await http.GetAsync(local)).Content.ReadAsStringAsync();
        Assert.Contains("/submit", form);
        var missing = await Post("type=xtream&server=h&user=&pass=p");
        Assert.Contains("Please fill in server, username and password.", await missing.Content.ReadAsStringAsync());
        // A rejected form must not raise Received.
        Assert.False(got.Task.IsCompleted);
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{url.Port}/wrongtoken")).StatusCode);

        var link = Uri.EscapeDataString(Stub.Url + "/get.php?username=demo&password=demo&type=m3u_plus&output=ts");
        // An M3U link that is a get.php link arrives as an Xtream source and keeps the form's
        // name.
        var ok = await Post("type=m3u&name=Phone&m3u=" + link);
        Assert.Contains("Sent!", await ok.Content.ReadAsStringAsync());
        // WaitAsync stops the wait after five seconds if Received never fires.
        var cfg = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(("Phone", "xtream", Stub.Url, "demo"), (cfg.Name, cfg.Kind, cfg.Server, cfg.Username));
    }
}
