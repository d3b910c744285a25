/*
 * Loads movies, series, a movie's details and a series' seasons from the shared StubServer through
 * Xtream's loaders, and checks the fields they map. Each test builds its source with Xtream() and
 * passes a Channel that carries only an Id and a Kind.
 */
using static BeastXtreamPlayer.Tests.TestSetup;
using X = BeastXtreamPlayer.Xtream;

namespace BeastXtreamPlayer.Tests;

// The Movies and Series tabs, and the detail windows that open from them.
public class LibraryTests
{
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Movies_and_series_lists()
    {
        var src = Xtream();
        var movies = await X.LoadKindAsync(src, "vod", None);
        Assert.Equal(3, movies.Count);
        var film = movies[0];
        Assert.Equal(("vod", "201", "Movies | Drama", "2019", 7.8, 1700000000L), (film.Kind, film.Id, film.Group, film.Year, film.Rating, film.Added));
        Assert.Equal(Stub.Url + "/movie/demo/demo/201.mkv", film.Url);
        // FavKey joins the source id, the kind and the item id with colons.
        Assert.Equal(src.Id + ":vod:201", film.FavKey);
        Assert.Equal(6.1, movies[1].Rating);

        var series = await X.LoadKindAsync(src, "series", None);
        Assert.Equal(2, series.Count);
        // Series items carry no stream address of their own; their episodes do, as the pilot's Url
        // below shows.
        Assert.All(series, s => Assert.Equal("", s.Url));
        Assert.Equal(("series", "301", "2019", "Two sisters run a bakery.", 8.1), (series[0].Kind, series[0].Id, series[0].Year, series[0].Plot, series[0].Rating));
    }

    [Fact]
    public async Task A_movies_details_and_one_with_none()
    {
        var src = Xtream();
        var info = await X.GetVodInfoAsync(src, new Channel { Id = "201", Kind = "vod" }, None);
        Assert.Equal(new X.Info("A family drama.", "2019", "01:45:10", "Drama", 7.8, "US", "Ann Actor, Bob Actor", "Dee Rector",
                                "http://127.0.0.1/back201.jpg", "http://127.0.0.1/cover201.jpg", "abcDEF12345"), info);
        var bare = await X.GetVodInfoAsync(src, new Channel { Id = "203", Kind = "vod" }, None);
        // Item 203 has no details, so the missing plot, duration and rating come back as empty
        // strings and zero rather than null.
        Assert.Equal(("", "", 0.0), (bare.Plot, bare.Duration, bare.Rating));
    }

    [Fact]
    public async Task A_series_seasons_and_episodes_in_order()
    {
        var src = Xtream();
        var (info, seasons) = await X.LoadSeriesAsync(src, new Channel { Id = "301", Kind = "series" }, None);
        Assert.Equal(("Two sisters run a bakery.", "2019", 8.1, "http://127.0.0.1/cover301.jpg"), (info.Plot, info.Year, info.Rating, info.Cover));
        // Seasons are expected in ascending number, and the episodes within a season in their
        // listed order, 4001 before 4002.
        Assert.Equal(new[] { 1, 2 }, seasons.Select(s => s.Num));
        Assert.Equal(new[] { "4001", "4002" }, seasons[0].Eps.Select(e => e.Id));
        var pilot = seasons[0].Eps[0];
        Assert.Equal((1, 1, "A Show - S01E01 - Pilot", "00:45:00", "http://127.0.0.1/ep4001.jpg"), (pilot.Season, pilot.Number, pilot.Title, pilot.Duration, pilot.Image));
        Assert.Equal(Stub.Url + "/series/demo/demo/4001.mp4", pilot.Url);
        Assert.Equal(2, seasons[0].Eps[1].Number);

        // Episodes as an array of arrays, with season 0 for specials.
        var (_, old) = await X.LoadSeriesAsync(src, new Channel { Id = "302", Kind = "series" }, None);
        // Season 0 sorts before season 1. StubServer's Episodes() reads both the keyed-object
        // shape and the array-of-arrays shape, so its playlist lists these episodes as well.
        Assert.Equal(new[] { 0, 1 }, old.Select(s => s.Num));
        Assert.Equal("00:22:00", old[1].Eps[0].Duration);
    }
}
