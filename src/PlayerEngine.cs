using System;
using System.Threading;
using System.Threading.Tasks;
using LibVLCSharp.Shared;

namespace BeastXtreamPlayer;

/// <summary>What the player is doing, as MainWindow.OnEngine shows it.</summary>
public enum PState { Idle, Connecting, Buffering, Playing, Paused, Reconnecting, Failed }

/// <summary>
/// libvlc behind the video panel. Its events arrive on libvlc's own threads; anything that calls
/// back into libvlc from one of them is handed on to the thread pool, since libvlc deadlocks when
/// it is called from inside its own event handler.
/// </summary>
public sealed class PlayerEngine : IDisposable
{
    // A live stream that fails or ends is tried again this often, this long apart.
    const int Retries = 4;
    const int RetryDelayMs = 2000;

    readonly LibVLC _vlc;
    public MediaPlayer Mp { get; }

    /// <summary>(state, buffering percent, message for Reconnecting and Failed)</summary>
    public event Action<PState, int, string>? Changed;
    /// <summary>An on-demand item played to its end.</summary>
    public event Action? Ended;

    string _url = "", _ua = "";
    int _buffer;
    bool _live;
    int _tries;
    PState _state;
    // Raised with every start, so that events and retries of an earlier start are dropped.
    int _gen;

    /// <summary>Throws when libvlc can't be loaded.</summary>
    public PlayerEngine()
    {
        Core.Initialize();
        _vlc = new LibVLC("--no-video-title-show");
        // libvlc's own video window then lets clicks, the wheel and keys through to the hosted
        // panel and the main window, which act on them.
        Mp = new MediaPlayer(_vlc) { EnableMouseInput = false, EnableKeyInput = false };
        Mp.Buffering += (_, e) =>
        {
            if (e.Cache < 100) Raise(PState.Buffering, (int)e.Cache);
            else if (_state == PState.Buffering) Raise(PState.Playing);
        };
        Mp.Playing += (_, _) => { _tries = 0; Raise(PState.Playing); };
        Mp.Paused += (_, _) => Raise(PState.Paused);
        Mp.EndReached += (_, _) => Stopped(false);
        Mp.EncounteredError += (_, _) => Stopped(true);
    }

    public void SetWindow(IntPtr handle) => Mp.Hwnd = handle;

    /// <summary>0 to 100.</summary>
    public int Volume { get => Mp.Volume; set => Mp.Volume = Math.Clamp(value, 0, 100); }
    public bool Mute { get => Mp.Mute; set => Mp.Mute = value; }
    /// <summary>Milliseconds; 0 while unknown.</summary>
    public long Time => Math.Max(0, Mp.Time);
    public long Length => Math.Max(0, Mp.Length);

    /// <summary>
    /// Plays an address. bufferSeconds sets libvlc's network caching (0 the lowest latency); a
    /// non-empty userAgent goes with the stream request; an on-demand item starts at startMs.
    /// </summary>
    public void Play(string url, string userAgent, int bufferSeconds, bool live, long startMs)
    {
        _url = url; _ua = userAgent; _buffer = bufferSeconds; _live = live; _tries = 0;
        Start(startMs);
    }

    /// <summary>Plays the current item again, with a new buffer when one is given; on-demand goes on where it was.</summary>
    public void Reload(int? bufferSeconds)
    {
        if (_url.Length == 0) return;
        if (bufferSeconds != null) _buffer = bufferSeconds.Value;
        _tries = 0;
        Start(_live ? 0 : Time);
    }

    public void SeekTo(long ms) => Mp.Time = Math.Max(0, ms);

    public void TogglePause() => Mp.Pause();

    public void Stop()
    {
        Interlocked.Increment(ref _gen);
        _url = "";
        Mp.Stop();
        Raise(PState.Idle);
    }

    public void Dispose()
    {
        Interlocked.Increment(ref _gen);
        Mp.Stop();
        Mp.Dispose();
        _vlc.Dispose();
    }

    void Start(long startMs)
    {
        Interlocked.Increment(ref _gen);
        Raise(PState.Connecting);
        using var media = new Media(_vlc, new Uri(_url));
        // 0 asks for the smallest cache libvlc still plays from.
        media.AddOption(":network-caching=" + Math.Max(300, _buffer * 1000));
        if (_ua.Length > 0) media.AddOption(":http-user-agent=" + _ua);
        if (!_live && startMs > 0) media.AddOption(":start-time=" + (startMs / 1000.0).ToString(System.Globalization.CultureInfo.InvariantCulture));
        Mp.Play(media);
    }

    // Called from libvlc's event thread: the answer runs on the thread pool.
    void Stopped(bool error)
    {
        int gen = Volatile.Read(ref _gen);
        _ = Task.Run(async () =>
        {
            if (gen != Volatile.Read(ref _gen)) return;
            if (!_live)
            {
                if (error) Raise(PState.Failed, 0, "This item could not be played.");
                else Ended?.Invoke();
                return;
            }
            if (_tries >= Retries)
            {
                Raise(PState.Failed, 0, "The stream stopped and could not be reconnected.");
                return;
            }
            _tries++;
            Raise(PState.Reconnecting, 0, $"Reconnecting… (try {_tries} of {Retries})");
            await Task.Delay(RetryDelayMs);
            if (gen == Volatile.Read(ref _gen)) Start(0);
        });
    }

    void Raise(PState state, int percent = 0, string message = "")
    {
        _state = state;
        Changed?.Invoke(state, percent, message);
    }
}
