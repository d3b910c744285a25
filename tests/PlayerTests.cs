/*
 * Drives PlayerEngine against streams that StubServer serves, and follows it through its Changed
 * and Ended events. Watch queues every state change, so a test can wait for the next state it
 * wants and skip the ones in between. Until polls a condition every 100 ms. Both throw
 * TimeoutException when their time runs out.
 */
using System.Collections.Concurrent;
using static BeastXtreamPlayer.Tests.TestSetup;

namespace BeastXtreamPlayer.Tests;

// PlayerEngine on Debian's libvlc, playing what the stand-in provider serves.
public class PlayerTests
{
    sealed class Watch
    {
        public readonly BlockingCollection<(PState State, string Msg)> States = new();
        public readonly TaskCompletionSource Ended = new();
        public Watch(PlayerEngine e)
        {
            e.Changed += (s, _, m) => States.Add((s, m));
            e.Ended += () => Ended.TrySetResult();
        }
        public (PState State, string Msg) WaitFor(PState state, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // The wait left is recomputed on each pass and clamped at zero, because TryTake
            // rejects any negative timeout other than infinite.
            while (States.TryTake(out var s, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
                if (s.State == state) return s;
            throw new TimeoutException("no " + state);
        }
    }

    static async Task Until(Func<bool> ok, int seconds = 20)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !ok(); await Task.Delay(100))
            if (DateTime.UtcNow > until) throw new TimeoutException();
    }

    [Fact]
    public async Task An_on_demand_item_plays_seeks_pauses_resumes_and_ends()
    {
        using var eng = new PlayerEngine();
        var w = new Watch(eng);
        eng.Play(Stub.Url + "/movie/demo/demo/201.mkv", "VLC/3.0", 0, false, 20_000);
        w.WaitFor(PState.Connecting);
        w.WaitFor(PState.Playing);
        await Until(() => eng.Length > 0);
        // StubServer serves 120 seconds of tone for every movie, so the length is about 120,000
        // ms, within a second either way.
        Assert.InRange(eng.Length, 119_000, 121_000);
        await Until(() => eng.Time >= 20_000);              // resumed at startMs

        eng.TogglePause();
        w.WaitFor(PState.Paused);
        eng.SeekTo(60_000);
        await Until(() => eng.Time >= 59_000);
        eng.TogglePause();
        w.WaitFor(PState.Playing);

        eng.SeekTo(eng.Length - 1500);
        await w.Ended.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task A_live_stream_whose_server_goes_away_is_retried_then_fails()
    {
        // This test uses a server of its own, because it disposes that server, and the shared Stub
        // goes on serving the other tests.
        using var server = StartStub();
        using var eng = new PlayerEngine();
        var w = new Watch(eng);
        eng.Play(server.Url + "/live/demo/demo/101.ts", "", 0, true, 0);
        w.WaitFor(PState.Playing);
        await Until(() => eng.Time > 0);

        // Disposing cancels the server's live send loop, which ends the stream the player is
        // reading.
        server.Dispose();
        Assert.Equal("Reconnecting… (try 1 of 4)", w.WaitFor(PState.Reconnecting).Msg);
        Assert.Equal("The stream stopped and could not be reconnected.", w.WaitFor(PState.Failed, 30).Msg);
        eng.Stop();
        w.WaitFor(PState.Idle);
    }
}
