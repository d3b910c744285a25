/*
 * Checks the rules underneath browsing and saving: splitting a country off a group name, natural
 * sort, folded search, settings load and upgrade, and the channel cache. The settings test writes
 * the real settings.json under Settings.Dir, and the xUnit collection keeps tests that share the
 * settings file from running at the same time.
 */
namespace BeastXtreamPlayer.Tests;

// The rules that browsing and saving rest on: countries, natural order, search, settings, cache.
[Collection("settings file")]
public class RuleTests
{
    /// <summary>
    /// A leading country code before a bar, before a colon or between bars is split off. As the
    /// Kids: row shows, a word that is not a country code stays part of the group.
    /// </summary>
    [Theory]
    [InlineData("UK | News", "UK", "News")]
    [InlineData("FR: Sport", "FR", "Sport")]
    [InlineData("|DE| Kino", "DE", "Kino")]
    [InlineData("Music", "", "Music")]
    [InlineData("Kids: Cartoons", "", "Kids: Cartoons")]
    public void Geo_splits_a_country_off_a_group(string group, string code, string rest)
        => Assert.Equal((code, rest), Geo.Split(group));

    [Fact]
    public void Geo_names_countries_and_lists_no_country_as_other()
    {
        Assert.Equal("United Kingdom", Geo.NameOf("UK"));
        Assert.Equal("France", Geo.NameOf("FR"));
        Assert.Equal("Other", Geo.NameOf(""));
    }

    [Fact]
    public void Sorting_orders_numbers_by_value_and_ignores_case_accents_and_leading_symbols()
    {
        var names = new[] { "Sport 10", "sport 2", "★ Arte", "Émile", "Sport 02b", "Zdf" };
        var sorted = names.OrderBy(Util.SortKey, NaturalComparer.Instance).ToArray();
        // Sport 02b follows sport 2 because 02 and 2 are equal numbers, so the b decides. ★ Arte
        // leads because the star is skipped, and Émile folds to emile.
        Assert.Equal(new[] { "★ Arte", "Émile", "sport 2", "Sport 02b", "Sport 10", "Zdf" }, sorted);
        Assert.True(NaturalComparer.Instance.Compare("a 9", "a 10") < 0);
        Assert.Equal(0, NaturalComparer.Instance.Compare("b 007", "b 7"));
    }

    [Fact]
    public void Search_folds_case_and_accents_and_needs_every_word()
    {
        var ch = new Channel { Name = "BBC One HD", Group = "UK | Télé" };
        ch.Prepare("s");
        // Finds folds the query and needs every word to be in ch.Search. TELE matches because
        // Search, once folded, includes the group Télé.
        bool Finds(string q) => Util.Fold(q).Split(' ', StringSplitOptions.RemoveEmptyEntries).All(t => ch.Search.Contains(t, StringComparison.Ordinal));
        Assert.True(Finds("bbc one"));
        Assert.True(Finds("TELE bbc"));
        Assert.False(Finds("bbc two"));
    }

    [Fact]
    public void Settings_are_saved_and_read_back_and_old_files_are_upgraded()
    {
        var s = Settings.Load();
        s.Sources.Add(new SourceConfig { Name = "Home", Server = "http://h" });
        s.Favorites.Add("a:1");
        s.BufferSeconds = 5;
        s.Save();
        var back = Settings.Load();
        Assert.Equal(("Home", 5, 4), (back.Sources.Single().Name, back.BufferSeconds, back.Version));
        Assert.Contains("a:1", back.Favorites);

        // A version 1 file is expected to be upgraded to version 4, with BufferSeconds reset to 0
        // and SidebarWidth to 440, in spite of the 10 and 700 stored in it.
        File.WriteAllText(Path.Combine(Settings.Dir, "settings.json"), "{\"Version\":1,\"BufferSeconds\":10,\"SidebarWidth\":700}");
        var old = Settings.Load();
        Assert.Equal((0, 440.0, 4), (old.BufferSeconds, old.SidebarWidth, old.Version));
        // One bad value gives defaults, and the first save keeps the unreadable file beside the new one.
        var bad = "{\"Sources\":[{\"Name\":\"Home\"}],\"Volume\":\"loud\"}";
        File.WriteAllText(Path.Combine(Settings.Dir, "settings.json"), bad);
        var fresh = Settings.Load();
        // The string loud stands where Volume's number belongs, so the load falls back to defaults
        // and Volume is 80.
        Assert.Equal(80, fresh.Volume);
        fresh.Save();
        Assert.Equal(bad, File.ReadAllText(Path.Combine(Settings.Dir, "settings.json.bad")));
    }

    [Fact]
    public void Channel_cache_keeps_each_kind_and_treats_an_empty_list_as_a_miss()
    {
        ChannelCache.Save("c1", new List<Channel> { new() { Id = "1", Name = "One", Kind = "live" } });
        ChannelCache.Save("c1", new List<Channel> { new() { Id = "9", Name = "Film", Kind = "vod" } }, "vod");
        Assert.True(ChannelCache.TryLoad("c1", out var live, out var stamp));
        Assert.Equal("One", live.Single().Name);
        Assert.True(DateTime.UtcNow - stamp < TimeSpan.FromMinutes(1));
        Assert.True(ChannelCache.TryLoad("c1", out var vod, out _, "vod"));
        Assert.Equal("Film", vod.Single().Name);

        ChannelCache.Save("c2", new List<Channel>());
        Assert.False(ChannelCache.TryLoad("c2", out _, out _));
        ChannelCache.Delete("c1");
        // Delete without a kind also drops the vod list saved under c1.
        Assert.False(ChannelCache.TryLoad("c1", out _, out _, "vod"));
    }
}
