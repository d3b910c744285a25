using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace BeastXtreamPlayer;

/// <summary>
/// The provider's player API (player_api.php): login, the live, movie and series lists, details
/// and the short guide. Field types differ between panels, so every field is read tolerantly.
/// </summary>
internal static class Xtream
{
    public sealed record Episode(string Id, string Url, int Season, int Number, string Title, string Duration, string Image);
    public sealed record Prog(string Title, string Desc, long Start, long End);
    /// <summary>A movie's or a series' details; fields the reply lacks are empty or 0.</summary>
    public sealed record Info(string Plot, string Year, string Duration, string Genre, double Rating, string Country,
                              string Cast, string Director, string Backdrop, string Cover, string Trailer);

    static readonly Regex YearInName = new(@"\((\d{4})\)\s*$");

    /// <summary>Logs in and loads the live channels, with their groups, numbers and stream addresses.</summary>
    public static async Task<LoadResult> LoadAsync(SourceConfig src, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report("Logging in…");
        JsonElement login;
        string agent;
        // The login is the API call with no action. The agent it reports is passed on to the list
        // loads.
        try { (login, agent) = await GetJsonAsync(Api(src, ""), src.UserAgent, ct).ConfigureAwait(false); }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new InvalidOperationException("Wrong username or password.");
        }
        var user = Prop(login, "user_info");
        // Read as a number, so 1, "1" and 1.0 all pass. A missing user_info gives 0 and fails.
        if (Num(user, "auth") != 1)
            throw new InvalidOperationException("Wrong username or password.");
        string status = Str(user, "status");
        long exp = Num(user, "exp_date");
        string expText = exp > 0 ? DateTimeOffset.FromUnixTimeSeconds(exp).LocalDateTime.ToString("d") : "";
        // && binds tighter than ||. The account stops if it has a past expiry date, or if the
        // status says Expired whatever the date. exp_date 0 or missing means no expiry.
        if (exp > 0 && exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds() || status.Equals("Expired", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(exp > 0 ? "This account expired on " + expText + "." : "This account has expired.");
        // An empty status passes. Any status other than Active stops the login.
        if (status.Length > 0 && !status.Equals("Active", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This account can't watch (" + status + ").");

        progress?.Report("Loading channels…");
        var list = await LoadListAsync(src, "live", agent, ct).ConfigureAwait(false);
        // N0 groups thousands in the user's culture, for example 12345 as "12,345".
        string info = $"{list.Count:N0} channels  ·  " + (exp > 0 ? "expires " + expText : "no expiry");
        return new LoadResult(list, info, agent);
    }

    /// <summary>The Movies ("vod") or Series ("series") list. Series rows have no address.</summary>
    public static Task<List<Channel>> LoadKindAsync(SourceConfig src, string kind, CancellationToken ct)
        => LoadListAsync(src, kind, src.UserAgent, ct);

    static async Task<List<Channel>> LoadListAsync(SourceConfig src, string kind, string agent, CancellationToken ct)
    {
        var (catAction, listAction) = kind switch
        {
            "vod" => ("get_vod_categories", "get_vod_streams"),
            "series" => ("get_series_categories", "get_series"),
            _ => ("get_live_categories", "get_live_streams"),
        };
        // Both requests start before either is awaited, so they run at the same time.
        var cats = GetJsonAsync(Api(src, catAction), agent, ct);
        var items = GetJsonAsync(Api(src, listAction), agent, ct);
        // Grouping first keeps the first name for a category id that appears twice, where
        // ToDictionary alone would throw.
        var groups = Arr((await cats.ConfigureAwait(false)).Item1)
            .GroupBy(c => Str(c, "category_id")).ToDictionary(g => g.Key, g => Str(g.First(), "category_name"));

        var list = new List<Channel>();
        foreach (var e in Arr((await items.ConfigureAwait(false)).Item1))
        {
            var c = new Channel
            {
                Kind = kind,
                Name = Str(e, "name"),
                Group = groups.GetValueOrDefault(Str(e, "category_id"), ""),
                Rating = Dbl(e, "rating"),
                Order = list.Count,
            };
            if (kind == "series")
            {
                c.Id = Str(e, "series_id");
                c.Logo = Str(e, "cover");
                c.Plot = Str(e, "plot");
                c.Year = Year(Str(e, "releaseDate"));
                c.Added = Num(e, "last_modified");
            }
            else
            {
                c.Id = Str(e, "stream_id");
                c.Logo = Str(e, "stream_icon");
                c.Added = Num(e, "added");
                if (kind == "vod")
                {
                    c.Url = Stream(src, "movie", c.Id, Str(e, "container_extension") is { Length: > 0 } x ? x : "mp4");
                    // Only a year in brackets at the very end counts: "Film (1999)" gives "1999",
                    // "Film (1999) HD" gives "".
                    c.Year = YearInName.Match(c.Name) is { Success: true } m ? m.Groups[1].Value : "";
                }
                else
                {
                    c.Url = Stream(src, "live", c.Id, src.Format == "m3u8" ? "m3u8" : "ts");
                    c.EpgId = Str(e, "epg_channel_id");
                    // Num truncates, so "12.0" gives 12.
                    c.Number = (int)Num(e, "num");
                }
            }
            c.Prepare(src.Id);
            list.Add(c);
        }
        return list;
    }

    /// <summary>A movie's details (get_vod_info). A movie with none gives empty fields.</summary>
    public static async Task<Info> GetVodInfoAsync(SourceConfig src, Channel item, CancellationToken ct)
    {
        var (json, _) = await GetJsonAsync(Api(src, "get_vod_info") + "&vod_id=" + Uri.EscapeDataString(item.Id), src.UserAgent, ct).ConfigureAwait(false);
        return ReadInfo(Prop(json, "info"));
    }

    /// <summary>A series' details and its seasons in order, each with its episodes in order.</summary>
    public static async Task<(Info, List<(int Num, List<Episode> Eps)>)> LoadSeriesAsync(SourceConfig src, Channel series, CancellationToken ct)
    {
        var (json, _) = await GetJsonAsync(Api(src, "get_series_info") + "&series_id=" + Uri.EscapeDataString(series.Id), src.UserAgent, ct).ConfigureAwait(false);
        // Episodes come as an object keyed by season number, or on some panels as an array of arrays.
        var eps = Prop(json, "episodes");
        // In the array form, seasons are numbered by position from 1.
        var seasonLists = eps.ValueKind == JsonValueKind.Object ? eps.EnumerateObject().Select(p => (Key: p.Name, List: p.Value))
                        : Arr(eps).Select((l, i) => (Key: (i + 1).ToString(), List: l));
        var all = new List<Episode>();
        foreach (var (key, seasonList) in seasonLists)
            foreach (var e in Arr(seasonList))
            {
                var epInfo = Prop(e, "info");
                string id = Str(e, "id");
                // The episode's own season field wins. Next comes the key read as a number, else
                // 0. A season field that is present but not numeric gives 0.
                int season = Str(e, "season").Length > 0 ? (int)Num(e, "season") : int.TryParse(key, out var k) ? k : 0;
                all.Add(new Episode(id, Stream(src, "series", id, Str(e, "container_extension") is { Length: > 0 } x ? x : "mp4"),
                    season, (int)Num(e, "episode_num"), Str(e, "title"), Str(epInfo, "duration"), Str(epInfo, "movie_image")));
            }
        // OrderBy is stable, so episodes with the same number keep the reply's order.
        var seasons = all.GroupBy(e => e.Season).OrderBy(g => g.Key)
            .Select(g => (g.Key, g.OrderBy(e => e.Number).ToList())).ToList();
        return (ReadInfo(Prop(json, "info")), seasons);
    }

    /// <summary>The current programme and the ones after it (get_short_epg), at most limit.</summary>
    public static async Task<List<Prog>> GetShortEpgAsync(SourceConfig src, string streamId, int limit, CancellationToken ct)
    {
        var (json, _) = await GetJsonAsync(Api(src, "get_short_epg") + $"&stream_id={Uri.EscapeDataString(streamId)}&limit={limit}", src.UserAgent, ct).ConfigureAwait(false);
        return Arr(Prop(json, "epg_listings"))
            .Select(p => new Prog(Base64(Str(p, "title")), Base64(Str(p, "description")),
                                  Time(p, "start_timestamp", "start"), Time(p, "stop_timestamp", "end")))
            .Where(p => p.End > p.Start).OrderBy(p => p.Start).ToList();
    }

    /// <summary>
    /// A provider's playlist link (…/get.php?username=U&amp;password=P&amp;type=m3u_plus&amp;output=ts) as an
    /// Xtream source, which loads faster and brings movies, series and the guide.
    /// </summary>
    public static bool TryFromM3uUrl(string url, [NotNullWhen(true)] out SourceConfig? cfg)
    {
        cfg = null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) || !u.AbsolutePath.EndsWith("/get.php", StringComparison.OrdinalIgnoreCase))
            return false;
        // ParseQueryString undoes percent escapes. Api and Stream escape the values again.
        var q = HttpUtility.ParseQueryString(u.Query);
        string user = q["username"] ?? "", pass = q["password"] ?? "";
        if (user.Length == 0 || pass.Length == 0) return false;
        cfg = new SourceConfig
        {
            Kind = "xtream",
            Server = u.GetLeftPart(UriPartial.Authority) + u.AbsolutePath[..^"/get.php".Length],
            Username = user,
            Password = pass,
            Format = q["output"] is "m3u8" or "hls" ? "m3u8" : "ts",
        };
        return true;
    }

    // ---- addresses ----

    static string Base(SourceConfig s)
    {
        // Trailing slashes are trimmed so that "/player_api.php" is not joined as "//". A server
        // without a scheme gets http.
        var server = s.Server.Trim().TrimEnd('/');
        return server.Contains("://") ? server : "http://" + server;
    }

    static string Api(SourceConfig s, string action)
        => $"{Base(s)}/player_api.php?username={Uri.EscapeDataString(s.Username)}&password={Uri.EscapeDataString(s.Password)}"
           + (action.Length > 0 ? "&action=" + action : "");

    /// <summary>
    /// The id goes in as it is; only the username and password are escaped.
    /// </summary>
    static string Stream(SourceConfig s, string kind, string id, string ext)
        => $"{Base(s)}/{kind}/{Uri.EscapeDataString(s.Username)}/{Uri.EscapeDataString(s.Password)}/{id}.{ext}";

    // ---- tolerant reading ----

    static async Task<(JsonElement, string)> GetJsonAsync(string url, string? agent, CancellationToken ct)
    {
        var (response, used) = await Net.GetAsync(url, agent, ct).ConfigureAwait(false);
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Some panels answer an empty body instead of JSON; it reads as null.
            try { using var doc = JsonDocument.Parse(body.Trim().Length == 0 ? "null" : body); return (doc.RootElement.Clone(), used); }
            catch (JsonException) { throw new InvalidOperationException("The server's answer could not be read. Is this an Xtream server?"); }
        }
    }

    static Info ReadInfo(JsonElement i) => new(
        Str(i, "plot"), Year(Str(i, "releasedate") is { Length: > 0 } d ? d : Str(i, "releaseDate")), Str(i, "duration"),
        Str(i, "genre"), Dbl(i, "rating"), Str(i, "country"), Str(i, "cast"), Str(i, "director"), First(i, "backdrop_path"),
        new[] { "cover_big", "movie_image", "cover" }.Select(k => Str(i, k)).FirstOrDefault(x => x.Length > 0) ?? "",
        Str(i, "youtube_trailer"));

    /// <summary>
    /// A missing property gives the default element, whose kind is Undefined. A chain of Prop calls
    /// through a missing parent therefore ends in "" or an empty list rather than an exception.
    /// </summary>
    static JsonElement Prop(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    static IEnumerable<JsonElement> Arr(JsonElement e)
        => e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : Enumerable.Empty<JsonElement>();

    static string Str(JsonElement e, string name)
    {
        var v = Prop(e, name);
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString()!.Trim(),
            JsonValueKind.Number => v.GetRawText(),
            _ => "",
        };
    }

    /// <summary>
    /// With the invariant culture, "7.5" reads as 7.5 even where the decimal mark is a comma. Text
    /// that is not a number gives 0.
    /// </summary>
    static double Dbl(JsonElement e, string name)
        => double.TryParse(Str(e, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>
    /// Truncates toward zero: "4.9" gives 4.
    /// </summary>
    static long Num(JsonElement e, string name) => (long)Dbl(e, name);

    /// <summary>The first address of a list, or the field itself when it is a single string.</summary>
    static string First(JsonElement e, string name)
    {
        var v = Prop(e, name);
        return v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).FirstOrDefault(x => x.Length > 0) ?? ""
            : Str(e, name);
    }

    /// <summary>
    /// "2019-05-01" gives "2019"; "May 2019" gives "".
    /// </summary>
    static string Year(string date) => date.Length >= 4 && date[..4].All(char.IsAsciiDigit) ? date[..4] : "";

    // The guide's titles and descriptions are base64 of UTF-8 in this API; a panel that sends
    // plain text is read as it is.
    static string Base64(string s)
    {
        // Plain text that is itself valid base64, such as a four-letter word, is decoded as well.
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        catch (FormatException) { return s; }
    }

    // Unix seconds, else the text time read as UTC.
    static long Time(JsonElement e, string stamp, string text)
        => Num(e, stamp) is > 0 and var n ? n
         : DateTime.TryParse(Str(e, text), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
           ? new DateTimeOffset(d, TimeSpan.Zero).ToUnixTimeSeconds() : 0;
}
