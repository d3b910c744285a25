using static BeastXtreamPlayer.Tests.TestSetup;

namespace BeastXtreamPlayer.Tests;

// The update check as MainWindow.CheckUpdateAsync runs it, against the stand-in's /update.json.
[Collection("settings file")]
public class UpdaterTests
{
    [Fact]
    public async Task A_newer_version_is_offered_and_the_same_or_a_skipped_one_is_not()
    {
        using var server = StartStub();
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "update.url"), server.Url + "/update.json\n");
        Assert.True(Updater.Enabled);
        var s = new Settings();

        var info = await Updater.CheckAsync(s, false, CancellationToken.None);
        Assert.Equal(("1.1.0", "https://example.com/BeastXtreamPlayer-1.1.0.zip"), (info!.Version, info.Url));
        Assert.Contains("Faster channel lists.", info.Notes);

        // Within a day of the last automatic check nothing is asked.
        int asked = server.UpdateRequests;
        Assert.Null(await Updater.CheckAsync(s, false, CancellationToken.None));
        Assert.Equal(asked, server.UpdateRequests);

        // A skipped version stays quiet when automatic, and shows when asked for.
        s.SkipVersion = "1.1.0";
        s.LastUpdateCheck = 0;
        Assert.Null(await Updater.CheckAsync(s, false, CancellationToken.None));
        Assert.Equal("1.1.0", (await Updater.CheckAsync(s, true, CancellationToken.None))!.Version);

        server.UpdateJson = $"{{\"version\":\"{Updater.CurrentText}\",\"url\":\"x\",\"notes\":\"\"}}";
        Assert.Null(await Updater.CheckAsync(s, true, CancellationToken.None));
        server.UpdateJson = "{\"notes\":\"no version\"}";
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.CheckAsync(s, true, CancellationToken.None));
    }
}
