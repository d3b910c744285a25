/*
 * Serves a one-page HTML form over plain HTTP on the machine's LAN address and turns the submitted
 * fields into a SourceConfig. Start picks an address, binds a listener to a free port and builds
 * Url from both; AcceptLoop then hands each connection to Handle on its own task. Handle parses
 * one request by hand, serves the form on GET, and on POST validates the fields through Parse,
 * raises Received and answers with a confirmation page. Dispose cancels the shared token and stops
 * the listener, which ends the accept loop and any reads still in flight.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace BeastXtreamPlayer;

// A tiny one-shot web form, served from the app over the local Wi-Fi, so a source can be
// typed on the phone's keyboard instead of with arrow keys. Nothing to install, nothing to
// open: the URL and its QR code live on the input screen itself. The random 8-character
// token in the path keeps other devices on the network from finding the form.
internal sealed class PhoneInputServer : IDisposable
{
    /// <summary>
    /// Drawn once per instance, so Url and every path check stay the same for the server's whole
    /// lifetime.
    /// </summary>
    readonly string _token = Token();
    TcpListener? _listener;
    CancellationTokenSource? _cts;

    /// <summary>
    /// Raised from a thread-pool task inside Handle, not the thread that called Start, so
    /// subscribers must marshal to the UI themselves.
    /// </summary>
    public event Action<SourceConfig>? Received;
    /// <summary>
    /// Empty until Start succeeds.
    /// </summary>
    public string Url { get; private set; } = "";

    static string Token()
    {
        // Each of the 8 random bytes picks one character of the 31-character set by remainder; for
        // example byte 200 gives 200 % 31 = 14, which is 'r'.
        var b = System.Security.Cryptography.RandomNumberGenerator.GetBytes(8);
        const string c = "abcdefghjkmnpqrstuvwxyz23456789";
        return new string(b.Select(x => c[x % c.Length]).ToArray());
    }

    // The LAN address a phone on the same Wi-Fi can reach. Not just the first non-loopback
    // IPv4, because a laptop's VirtualBox / Hyper-V / VPN adapters can be enumerated before
    // the Wi-Fi one. Prefers an adapter that has a gateway (actually routed), then falls
    // back to any real address; never a link-local one.
    public static string? LanAddress()
    {
        string? fallback = null;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            var desc = (ni.Description + " " + ni.Name).ToLowerInvariant();
            // A matched word only demotes the adapter: its addresses can still become the
            // fallback, just never the early return.
            bool virt = desc.Contains("virtual") || desc.Contains("vmware") || desc.Contains("vethernet")
                     || desc.Contains("hyper-v") || desc.Contains("vpn") || desc.Contains("tap") || desc.Contains("wsl");
            var props = ni.GetIPProperties();
            foreach (var ua in props.UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;   // this build's listener is IPv4-only
                var s = ua.Address.ToString();
                if (s.StartsWith("169.254.")) continue;                                  // link-local self-assignment
                // Only a non-virtual adapter with an IPv4 gateway returns at once; otherwise the
                // loop continues, so a routed Wi-Fi adapter listed after a VPN one still wins.
                if (!virt && props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
                    return s;                                                           // the best answer: a real, routed LAN address
                fallback ??= s;                                                         // keep the first real one as a last resort
            }
        }
        return fallback;                                                                // null only when there is truly no network
    }

    public bool Start(out string error)
    {
        error = "";
        // Checked before binding, so with no usable address no socket is opened and Url stays
        // empty.
        var ip = LanAddress();
        if (ip == null) { error = "No network connection found."; return false; }
        try
        {
            // Binds every interface on port 0 so the OS picks a free port; the URL still
            // advertises only the single address chosen above.
            _listener = new TcpListener(IPAddress.Any, 0);
            _listener.Start();
            int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Url = $"http://{ip}:{port}/{_token}";
            _cts = new CancellationTokenSource();
            // Fire-and-forget; the loop reports nothing back, and Start returns as soon as the
            // listener is bound.
            _ = Task.Run(() => AcceptLoop(_cts.Token));
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            // Any failure, including the cancellation or listener stop done by Dispose, ends the
            // loop for good.
            try { c = await _listener!.AcceptTcpClientAsync(ct); } catch { break; }
            // One task per connection, so a slow client cannot hold up the next accept.
            _ = Task.Run(() => Handle(c, ct));
        }
    }

    async Task Handle(TcpClient client, CancellationToken outerCt)
    {
        using (client)
        {
            try
            {
                // The socket timeouts bound synchronous calls; the async reads and writes below
                // are bounded instead by the linked token.
                client.ReceiveTimeout = client.SendTimeout = 8000;

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
                // The whole request and response get 10 seconds, and Dispose cancelling the outer
                // token cuts a request short as well.
                cts.CancelAfter(10_000);

                var ns = client.GetStream();
                var buf = new byte[4096];
                var ms = new MemoryStream();
                int headerEnd = -1;
                // Reads until the blank line that ends the headers, giving up once 16 KB has
                // arrived without one.
                while (headerEnd < 0 && ms.Length < 16_384)
                {
                    int n = await ns.ReadAsync(buf, cts.Token);
                    if (n <= 0) return;
                    ms.Write(buf, 0, n);
                    // GetBuffer returns the stream's backing array, which can be longer than the
                    // data, so the real length is passed to bound the search.
                    headerEnd = IndexOf(ms.GetBuffer(), (int)ms.Length, "\r\n\r\n");
                }
                if (headerEnd < 0) return;

                // headerEnd points at the first CR of the terminator, so the head excludes it and
                // the body starts 4 bytes later.
                var head = Encoding.ASCII.GetString(ms.GetBuffer(), 0, headerEnd).Split("\r\n");
                var line = head[0].Split(' ');
                if (line.Length < 2) return;
                // The query string is dropped, so only the path itself is compared below.
                string method = line[0], path = line[1].Split('?')[0];

                int clen = 0;
                foreach (var h in head.Skip(1))
                    if (h.StartsWith("content-length:", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(h[15..].Trim(), out clen);
                // Caps how much body is waited for at 32 KB.
                clen = Math.Min(clen, 32_768);
                // Body bytes that arrived together with the headers count towards Content-Length.
                int have = (int)ms.Length - (headerEnd + 4);
                while (have < clen)
                {
                    int n = await ns.ReadAsync(buf, cts.Token);
                    if (n <= 0) break;
                    ms.Write(buf, 0, n);
                    have += n;
                }
                // Decodes everything read after the headers; Math.Max keeps the count at 0 when
                // nothing followed them.
                var body = Encoding.UTF8.GetString(ms.GetBuffer(), headerEnd + 4, Math.Max(0, (int)ms.Length - (headerEnd + 4)));

                if (method == "GET" && path == "/" + _token)
                {
                    await Send(ns, 200, FormPage(""), cts.Token);
                    return;
                }
                if (method == "POST" && path == "/" + _token + "/submit")
                {
                    var cfg = Parse(HttpUtility.ParseQueryString(body), out var err);
                    // A validation failure re-renders the form with the message and a 200, so the
                    // phone user can correct the fields and send again.
                    if (cfg == null) { await Send(ns, 200, FormPage(err), cts.Token); return; }
                    // Received fires before the confirmation page is written, so handlers run
                    // while the phone is still waiting for a reply.
                    Received?.Invoke(cfg);
                    await Send(ns, 200, DonePage(), cts.Token);
                    return;
                }
                await Send(ns, 404, "<h3>Not found</h3>", cts.Token);
            }
            catch { }
        }
    }

    static SourceConfig? Parse(System.Collections.Specialized.NameValueCollection f, out string err)
    {
        err = "";
        // A post without a type field is treated as an M3U link.
        var type = f["type"] ?? "m3u";
        var name = (f["name"] ?? "").Trim();
        var cfg = new SourceConfig { Name = name };
        if (type == "xtream")
        {
            cfg.Kind = "xtream";
            cfg.Server = (f["server"] ?? "").Trim();
            cfg.Username = (f["user"] ?? "").Trim();
            cfg.Password = (f["pass"] ?? "").Trim();
            // Any format value other than "m3u8" becomes "ts"; the form's hidden fmt field always
            // sends "ts".
            cfg.Format = f["fmt"] == "m3u8" ? "m3u8" : "ts";
            if (cfg.Server.Length == 0 || cfg.Username.Length == 0 || cfg.Password.Length == 0)
                { err = "Please fill in server, username and password."; return null; }
        }
        else
        {
            var url = (f["m3u"] ?? "").Trim();
            if (url.Length < 8 || !url.Contains("://"))
                { err = "Please paste a full playlist link (http://…)."; return null; }
            // An Xtream m3u link carries the same login. Route it the same way.
            if (Xtream.TryFromM3uUrl(url, out var xc))
            {
                xc.Name = name;
                return xc;
            }
            cfg.Kind = "m3u";
            cfg.Url = url;
        }
        return cfg;
    }

    static int IndexOf(byte[] data, int len, string pat)
    {
        var p = Encoding.ASCII.GetBytes(pat);
        // A naive scan over the first len bytes; when len is shorter than the pattern the loop
        // never runs and -1 comes back.
        for (int i = 0; i <= len - p.Length; i++)
        {
            int j = 0;
            while (j < p.Length && data[i + j] == p[j]) j++;
            if (j == p.Length) return i;
        }
        return -1;
    }

    static async Task Send(NetworkStream ns, int code, string html, CancellationToken ct)
    {
        // Content-Length is the UTF-8 byte count, not the string length, because the pages contain
        // non-ASCII characters.
        var body = Encoding.UTF8.GetBytes(html);
        // Only two status codes are produced, so any code other than 200 is labelled Not Found.
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {(code == 200 ? "OK" : "Not Found")}\r\n" +
            $"Content-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        await ns.WriteAsync(head, ct);
        await ns.WriteAsync(body, ct);
        await ns.FlushAsync(ct);
    }

    /// <summary>
    /// Shared stylesheet spliced into FormPage's style block.
    /// </summary>
    const string Css = """

        *{box-sizing:border-box}body{margin:0;font-family:system-ui,-apple-system,Segoe UI,Roboto,sans-serif;background:#0d0e13;color:#e9ebf2}
        .w{max-width:480px;margin:0 auto;padding:22px 18px 40px}
        h1{font-size:22px;margin:6px 0 2px;font-weight:900}h1 b{color:#ff7a2b}
        p.s{color:#8b91a5;margin:0 0 18px;font-size:14px}
        .tabs{display:flex;gap:8px;margin-bottom:16px}
        .tabs button{flex:1;padding:11px;border-radius:10px;border:1px solid #262a36;background:#14161d;color:#e9ebf2;font-size:15px}
        .tabs button.on{background:linear-gradient(135deg,#ffaa1e,#ff2646);border-color:transparent;color:#fff;font-weight:700}
        label{display:block;font-size:12px;color:#8b91a5;margin:14px 0 5px;text-transform:uppercase;letter-spacing:.06em}
        input,textarea{width:100%;padding:13px;border-radius:10px;border:1px solid #262a36;background:#1a1d27;color:#e9ebf2;font-size:16px}
        textarea{min-height:96px;resize:vertical}
        .go{width:100%;margin-top:22px;padding:15px;border:0;border-radius:12px;font-size:17px;font-weight:800;color:#fff;background:linear-gradient(135deg,#ffaa1e,#ff2646)}
        .err{background:#3a1520;color:#ff8da0;padding:11px 13px;border-radius:10px;margin-bottom:14px;font-size:14px}
        .ok{text-align:center;padding-top:60px}.ok .c{font-size:64px}
        .hide{display:none}

        """;

    /// <summary>
    /// The $$ raw string keeps single braces in the CSS and script literal; only double braces
    /// interpolate, and the error text is HTML-encoded before insertion.
    /// </summary>
    string FormPage(string err) => $$"""
        <!doctype html><html><head><meta charset='utf-8'>
        <meta name='viewport' content='width=device-width,initial-scale=1'><title>BeastXtreamPlayer</title><style>{{Css}}</style></head><body><div class='w'>
        <h1>Beast<b>Xtream</b>Player</h1><p class='s'>Send your IPTV details to the app on your PC.</p>
        {{(err.Length > 0 ? "<div class='err'>" + HttpUtility.HtmlEncode(err) + "</div>" : "")}}
        <div class='tabs'><button type='button' id='t1' class='on' onclick='sw(1)'>Xtream Codes</button><button type='button' id='t2' onclick='sw(2)'>M3U link</button></div>
        <form method='post' action='/{{_token}}/submit' autocomplete='off'>
        <input type='hidden' name='type' id='type' value='xtream'>
        <label>Name (optional)</label><input name='name' placeholder='My IPTV'>
        <div id='x'>
        <label>Server</label><input name='server' placeholder='http://example.com:8080' inputmode='url' autocapitalize='off' autocorrect='off'>
        <label>Username</label><input name='user' autocapitalize='off' autocorrect='off'>
        <label>Password</label><input name='pass' autocapitalize='off' autocorrect='off'>
        <input type='hidden' name='fmt' value='ts'>
        </div>
        <div id='m' class='hide'>
        <label>Playlist link</label><textarea name='m3u' placeholder='http://example.com/get.php?username=...&password=...&type=m3u_plus' autocapitalize='off' autocorrect='off'></textarea>
        </div>
        <button class='go'>Send to PC</button></form></div>
        <script>function sw(n){document.getElementById('x').className=n==1?'':'hide';document.getElementById('m').className=n==2?'':'hide';
        document.getElementById('type').value=n==1?'xtream':'m3u';document.getElementById('t1').className=n==1?'on':'';document.getElementById('t2').className=n==2?'on':'';}</script>
        </body></html>
        """;

    /// <summary>
    /// Static and self-contained, carrying its own copy of the styles instead of using Css.
    /// </summary>
    static string DonePage() => """
        <!doctype html><html><head><meta charset='utf-8'>
        <meta name='viewport' content='width=device-width,initial-scale=1'><title>Sent</title><style>
        *{box-sizing:border-box}body{margin:0;font-family:system-ui,-apple-system,Segoe UI,Roboto,sans-serif;background:#0d0e13;color:#e9ebf2}
        .w{max-width:480px;margin:0 auto;padding:22px 18px 40px}
        h1{font-size:22px;margin:6px 0 2px;font-weight:900}h1 b{color:#ff7a2b}
        p.s{color:#8b91a5;margin:0 0 18px;font-size:14px}
        .tabs{display:flex;gap:8px;margin-bottom:16px}
        .tabs button{flex:1;padding:11px;border-radius:10px;border:1px solid #262a36;background:#14161d;color:#e9ebf2;font-size:15px}
        .tabs button.on{background:linear-gradient(135deg,#ffaa1e,#ff2646);border-color:transparent;color:#fff;font-weight:700}
        label{display:block;font-size:12px;color:#8b91a5;margin:14px 0 5px;text-transform:uppercase;letter-spacing:.06em}
        input,textarea{width:100%;padding:13px;border-radius:10px;border:1px solid #262a36;background:#1a1d27;color:#e9ebf2;font-size:16px}
        textarea{min-height:96px;resize:vertical}
        .go{width:100%;margin-top:22px;padding:15px;border:0;border-radius:12px;font-size:17px;font-weight:800;color:#fff;background:linear-gradient(135deg,#ffaa1e,#ff2646)}
        .err{background:#3a1520;color:#ff8da0;padding:11px 13px;border-radius:10px;margin-bottom:14px;font-size:14px}
        .ok{text-align:center;padding-top:60px}.ok .c{font-size:64px}
        .hide{display:none}
        </style></head><body><div class='w ok'>
        <div class='c'>✅</div><h1>Sent!</h1><p class='s'>BeastXtreamPlayer is loading your channels.<br>You can close this page.</p></div></body></html>
        """;

    public void Dispose()
    {
        // Cancelling first ends pending reads in Handle and marks the accept loop done; stopping
        // the listener then makes the pending accept throw so the loop exits.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
    }
}
