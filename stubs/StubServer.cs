// STAND-IN: not a real IPTV provider. A small server that answers the player API
// (player_api.php), the get.php playlist, a plain playlist (/playlist.m3u), the stream addresses
// and the update document (/update.json) from provider.json and update.json, so that the player
// can be tried and tested here without a provider. Its media is a tone it makes itself: a WAV
// file for movies and episodes, an endless WAV stream in real time for live channels.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace StubProvider;

public sealed class StubServer : IDisposable
{
    const int Rate = 8000;                  // 8 kHz, 8-bit mono: 8,000 bytes a second
    const int OnDemandSeconds = 120;

    readonly JsonObject _data;
    readonly CancellationTokenSource _cts = new();
    readonly Lazy<byte[]> _onDemand = new(() => Wav(OnDemandSeconds));
    HttpListener? _http;

    /// <summary>"http://host:port", the server address to give the player.</summary>
    public string Url { get; private set; } = "";
    /// <summary>What /update.json answers; update.json beside the data file to begin with.</summary>
    public string UpdateJson { get; set; }
    /// <summary>How many times /update.json was asked for.</summary>
    public int UpdateRequests { get; private set; }

    public StubServer(string dataFile)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        UpdateJson = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile))!, "update.json"));
    }

    /// <summary>Listens on host:port; port 0 takes a free one.</summary>
    public void Start(string host = "127.0.0.1", int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Parse(host), 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://{host}:{port}";
        _http = new HttpListener();
        _http.Prefixes.Add(Url + "/");
        _http.Start();
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); } catch { break; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    /// <summary>Stops listening and cuts every stream that is being sent.</summary>
    public void Dispose()
    {
        _cts.Cancel();
        try { _http?.Abort(); } catch { }
    }

    async Task Handle(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var q = HttpUtility.ParseQueryString(ctx.Request.Url!.Query);
            var path = ctx.Request.Url.AbsolutePath;
            var parts = path.Trim('/').Split('/');
            if (path == "/player_api.php")
                await Send(res, 200, "application/json", Api(q).ToJsonString());
            else if (path == "/get.php")
            {
                if (Account(q["username"], q["password"]) == null) { await Send(res, 401, "text/plain", ""); return; }
                // The type parameter is never read, so every login gets the M3U Plus form, whereas
                // a provider's get.php gives the plain form for type=m3u. Here, output=ts or no
                // output gives .ts live addresses, and any other value gives .m3u8.
                await Send(res, 200, "audio/x-mpegurl", Playlist(q["username"]!, q["password"]!, q["output"] == "ts" || q["output"] == null ? "ts" : "m3u8", false));
            }
            else if (path == "/playlist.m3u")
            {
                var a = Arr("accounts")[0]!;
                await Send(res, 200, "audio/x-mpegurl", Playlist((string)a["username"]!, (string)a["password"]!, "ts", true));
            }
            else if (path == "/update.json")
            {
                UpdateRequests++;
                await Send(res, 200, "application/json", UpdateJson);
            }
            else if (parts.Length == 4 && parts[0] is "live" or "movie" or "series" && Account(parts[1], parts[2]) != null
                     && StreamExists(parts[0], Path.GetFileNameWithoutExtension(parts[3])))
            {
                if (parts[0] == "live") await Live(res);
                else await OnDemand(ctx.Request, res);
            }
            else await Send(res, 404, "text/plain", "Not found");
        }
        catch (Exception e) { Console.Error.WriteLine(e); try { res.Abort(); } catch { } }
    }

    // ---- the player API ----

    JsonNode Api(System.Collections.Specialized.NameValueCollection q)
    {
        var acc = Account(q["username"], q["password"]);
        if (acc == null) return new JsonObject { ["user_info"] = new JsonObject { ["auth"] = 0 } };
        // exp_date here is exp_days from the current moment on every call, and active_cons,
        // max_connections and server_info's url are fixed values. A provider reports the account's
        // stored expiry, its open connections and its own address.
        long exp = DateTimeOffset.UtcNow.AddDays((double)acc["exp_days"]!).ToUnixTimeSeconds();
        bool expired = exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string? cat = q["category_id"];
        switch (q["action"])
        {
            case null:
                return new JsonObject
                {
                    ["user_info"] = new JsonObject
                    {
                        ["username"] = q["username"], ["password"] = q["password"], ["auth"] = 1,
                        ["status"] = expired ? "Expired" : "Active", ["exp_date"] = exp.ToString(), ["is_trial"] = "0",
                        ["active_cons"] = "0", ["max_connections"] = "1", ["allowed_output_formats"] = new JsonArray("m3u8", "ts"),
                    },
                    ["server_info"] = new JsonObject { ["url"] = "127.0.0.1", ["server_protocol"] = "http", ["timestamp_now"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() },
                };
            case "get_live_categories": return Arr("live_categories").DeepClone();
            case "get_vod_categories": return Arr("vod_categories").DeepClone();
            case "get_series_categories": return Arr("series_categories").DeepClone();
            case "get_live_streams": return Filter("live_streams", cat);
            case "get_vod_streams": return Filter("vod_streams", cat);
            case "get_series": return Filter("series", cat);
            case "get_vod_info":
                return Obj("vod_info")[q["vod_id"] ?? ""]?.DeepClone() ?? new JsonObject { ["info"] = new JsonArray() };
            case "get_series_info":
                return Obj("series_info")[q["series_id"] ?? ""]?.DeepClone() ?? new JsonArray();
            case "get_short_epg":
                return new JsonObject { ["epg_listings"] = ShortEpg(q["stream_id"] ?? "", int.TryParse(q["limit"], out var l) ? l : 4) };
            default: return new JsonArray();
        }
    }

    JsonObject? Account(string? user, string? pass)
        => Arr("accounts").Select(a => a!.AsObject()).FirstOrDefault(a => (string?)a["username"] == user && (string?)a["password"] == pass);

    JsonArray Arr(string name) => _data[name]?.AsArray() ?? new JsonArray();
    JsonObject Obj(string name) => _data[name]?.AsObject() ?? new JsonObject();

    JsonArray Filter(string list, string? categoryId)
        => new(Arr(list).Where(s => categoryId == null || s!["category_id"]?.ToString() == categoryId).Select(s => s!.DeepClone()).ToArray());

    bool StreamExists(string kind, string id) => kind switch
    {
        "live" => Arr("live_streams").Any(s => s!["stream_id"]!.ToString() == id),
        "movie" => Arr("vod_streams").Any(s => s!["stream_id"]!.ToString() == id),
        _ => Episodes().Any(e => e.Ep["id"]!.ToString() == id),
    };

    IEnumerable<(string Series, JsonNode Ep)> Episodes()
    {
        foreach (var (id, info) in Obj("series_info"))
        {
            var eps = info!["episodes"];
            var lists = eps is JsonObject o ? o.Select(p => p.Value) : eps?.AsArray().AsEnumerable() ?? [];
            foreach (var list in lists)
                foreach (var ep in list!.AsArray())
                    yield return (id, ep!);
        }
    }

    // The channel's day repeats its programme list from midnight UTC. The listing starts with
    // the programme on now.
    JsonArray ShortEpg(string streamId, int limit)
    {
        var stream = Arr("live_streams").FirstOrDefault(s => s!["stream_id"]!.ToString() == streamId);
        var day = Obj("epg")[streamId]?.AsArray();
        var listings = new JsonArray();
        if (stream == null || day == null || day.Count == 0) return listings;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long t = now - now % 86400;
        for (int i = 0; listings.Count < limit; i = (i + 1) % day.Count)
        {
            long end = t + (long)day[i]!["minutes"]! * 60;
            if (end > now)
                listings.Add(new JsonObject
                {
                    ["id"] = (listings.Count + 1).ToString(), ["epg_id"] = stream["epg_channel_id"]?.ToString(),
                    ["title"] = B64((string)day[i]!["title"]!), ["description"] = B64((string?)day[i]!["desc"] ?? ""),
                    ["start"] = Text(t), ["end"] = Text(end), ["start_timestamp"] = t.ToString(), ["stop_timestamp"] = end.ToString(),
                });
            t = end;
        }
        return listings;
    }

    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
    static string Text(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss");

    // ---- playlists ----

    // get.php's M3U Plus, or with plain set the other form that playlists take: a channel number
    // and an #EXTGRP line instead of the tvg attributes.
    string Playlist(string user, string pass, string liveExt, bool plain)
    {
        var cats = Arr("live_categories").Concat(Arr("vod_categories")).Concat(Arr("series_categories"))
            .ToDictionary(c => c!["category_id"]!.ToString(), c => (string)c!["category_name"]!);
        var sb = new StringBuilder("#EXTM3U\n");
        void Entry(string name, string logo, string epgId, string? cat, int num, string url)
        {
            string group = cats.GetValueOrDefault(cat ?? "", "");
            if (plain)
                sb.Append($"#EXTINF:-1{(num > 0 ? $" tvg-chno=\"{num}\"" : "")},{name}\n#EXTGRP:{group}\n{url}\n");
            else
                sb.Append($"#EXTINF:-1 tvg-id=\"{epgId}\" tvg-name=\"{name}\" tvg-logo=\"{logo}\" group-title=\"{group}\",{name}\n{url}\n");
        }
        foreach (var s in Arr("live_streams"))
            Entry((string)s!["name"]!, s["stream_icon"]?.ToString() ?? "", s["epg_channel_id"]?.ToString() ?? "", s["category_id"]?.ToString(),
                  int.Parse(s["num"]!.ToString()), $"{Url}/live/{user}/{pass}/{s["stream_id"]}.{liveExt}");
        foreach (var s in Arr("vod_streams"))
            Entry((string)s!["name"]!, s["stream_icon"]?.ToString() ?? "", "", s["category_id"]?.ToString(), 0,
                  $"{Url}/movie/{user}/{pass}/{s["stream_id"]}.{s["container_extension"]}");
        foreach (var (series, ep) in Episodes())
        {
            var cat = Arr("series").FirstOrDefault(s => s!["series_id"]!.ToString() == series)?["category_id"]?.ToString();
            Entry((string)ep["title"]!, "", "", cat, 0, $"{Url}/series/{user}/{pass}/{ep["id"]}.{ep["container_extension"]}");
        }
        return sb.ToString();
    }

    // ---- media ----

    static async Task Send(HttpListenerResponse res, int code, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        res.StatusCode = code;
        res.ContentType = type + "; charset=utf-8";
        res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes);
        res.Close();
    }

    // The whole file, or the byte range asked for, so that a player can seek.
    async Task OnDemand(HttpListenerRequest req, HttpListenerResponse res)
    {
        var media = _onDemand.Value;
        long from = 0, to = media.Length - 1;
        var range = req.Headers["Range"];
        if (range != null && range.StartsWith("bytes="))
        {
            // A suffix range such as bytes=-500 leaves r[0] empty, so long.Parse throws and the
            // connection is aborted. An HTTP server that supports ranges sends the last 500 bytes
            // instead.
            var r = range[6..].Split('-');
            from = long.Parse(r[0]);
            if (r.Length > 1 && r[1].Length > 0) to = Math.Min(to, long.Parse(r[1]));
            if (from > to) { res.StatusCode = 416; res.AddHeader("Content-Range", $"bytes */{media.Length}"); res.Close(); return; }
            res.StatusCode = 206;
            res.AddHeader("Content-Range", $"bytes {from}-{to}/{media.Length}");
        }
        res.AddHeader("Accept-Ranges", "bytes");
        res.ContentType = "audio/wav";
        res.ContentLength64 = to - from + 1;
        await res.OutputStream.WriteAsync(media.AsMemory((int)from, (int)(to - from + 1)), _cts.Token);
        res.Close();
    }

    // A header that announces no end, then a second of tone every second until the player or
    // the server goes away.
    async Task Live(HttpListenerResponse res)
    {
        res.ContentType = "audio/wav";
        res.SendChunked = true;
        var second = Wav(1)[44..];
        var head = Wav(0);
        BitConverter.GetBytes(uint.MaxValue - 8).CopyTo(head, 4);
        BitConverter.GetBytes(uint.MaxValue - 44).CopyTo(head, 40);
        await res.OutputStream.WriteAsync(head, _cts.Token);
        await res.OutputStream.WriteAsync(second, _cts.Token);
        while (true)
        {
            await res.OutputStream.WriteAsync(second, _cts.Token);
            await res.OutputStream.FlushAsync(_cts.Token);
            await Task.Delay(1000, _cts.Token);
        }
    }

    // A 440 Hz tone as an 8-bit mono PCM WAV file.
    static byte[] Wav(int seconds)
    {
        int n = seconds * Rate;
        var b = new byte[44 + n];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(b, 0);
        BitConverter.GetBytes(36 + n).CopyTo(b, 4);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(b, 8);
        BitConverter.GetBytes(16).CopyTo(b, 16);
        BitConverter.GetBytes((short)1).CopyTo(b, 20);      // PCM
        BitConverter.GetBytes((short)1).CopyTo(b, 22);      // mono
        BitConverter.GetBytes(Rate).CopyTo(b, 24);
        BitConverter.GetBytes(Rate).CopyTo(b, 28);          // bytes a second
        BitConverter.GetBytes((short)1).CopyTo(b, 32);      // bytes a sample
        BitConverter.GetBytes((short)8).CopyTo(b, 34);
        Encoding.ASCII.GetBytes("data").CopyTo(b, 36);
        BitConverter.GetBytes(n).CopyTo(b, 40);
        for (int i = 0; i < n; i++)
            b[44 + i] = (byte)(128 + 40 * Math.Sin(2 * Math.PI * 440 * i / Rate));
        return b;
    }
}
