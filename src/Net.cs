using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BeastXtreamPlayer;

/// <summary>HTTP for the provider calls. Providers refuse agents they don't know, so the agent matters.</summary>
internal static class Net
{
    // Agents that IPTV panels let through, tried in this order when the source has none yet.
    static readonly string[] Agents = { "VLC/3.0.21 LibVLC/3.0.21", "okhttp/4.12.0", "Mozilla/5.0 (Windows NT 10.0; Win64; x64)" };

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// The answer to a GET and the agent that got it. With no agent given, each known agent is
    /// tried until one is answered with success. Any other answer throws.
    /// </summary>
    public static async Task<(HttpResponseMessage, string)> GetAsync(string url, string? userAgent, CancellationToken ct)
    {
        var agents = string.IsNullOrWhiteSpace(userAgent) ? Agents : new[] { userAgent };
        HttpResponseMessage? last = null;
        foreach (var agent in agents)
        {
            last?.Dispose();
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("User-Agent", agent);
            // The client's own time-out ends in a cancellation too; only the caller's is silent.
            try { last = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException("The server did not answer in time."); }
            if (last.IsSuccessStatusCode) return (last, agent);
        }
        var code = last!.StatusCode;
        last.Dispose();
        throw new HttpRequestException($"The server answered {(int)code} {code}.", null, code);
    }
}
