/*
 * Turns a source configuration into a loaded channel list. Xtream sources go to Xtream.LoadAsync,
 * and every other kind is treated as an M3U playlist. The playlist is read from a local file or
 * fetched over HTTP, then parsed by M3uParser on a worker thread. The result carries the channels,
 * a count summary and the user agent that was used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BeastXtreamPlayer;

/// <summary>Downloads or reads the channel list for a source.</summary>
internal static class SourceLoader
{
    public static async Task<LoadResult> LoadAsync(SourceConfig src, IProgress<string>? progress, CancellationToken ct)
    {
        if (src.Kind == "xtream")
            return await Xtream.LoadAsync(src, progress, ct).ConfigureAwait(false);

        progress?.Report("Loading playlist…");
        return await LoadM3uAsync(src.Url.Trim(), src.Id, src.UserAgent, ct).ConfigureAwait(false);
    }

    public static async Task<LoadResult> LoadM3uAsync(string urlOrPath, string sourceId, string? ua, CancellationToken ct)
    {
        string agent = ua ?? "";
        List<Channel> list;

        // A value with no scheme that names an existing file is read from disk; everything else is
        // treated as a URL.
        if (!urlOrPath.Contains("://") && File.Exists(urlOrPath))
        {
            string path = urlOrPath;
            list = await Task.Run(() =>
            {
                using var reader = new StreamReader(path, Encoding.UTF8, true);
                return M3uParser.Parse(reader, sourceId);
            }, ct).ConfigureAwait(false);
        }
        else
        {
            if (!urlOrPath.Contains("://")) urlOrPath = "http://" + urlOrPath;

            var (response, usedAgent) = await Net.GetAsync(urlOrPath, ua, ct).ConfigureAwait(false);
            // The agent reported by Net.GetAsync replaces the requested one, so the result records
            // what was really sent.
            agent = usedAgent;
            using (response)
            {
                await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // The whole body is buffered in memory first, so the worker thread parses a local
                // stream and not the network one.
                var buffer = new MemoryStream();
                await body.CopyToAsync(buffer, ct).ConfigureAwait(false);
                // Rewind after copying, or the reader would start at the end and parse nothing.
                buffer.Position = 0;
                list = await Task.Run(() =>
                {
                    using var reader = new StreamReader(buffer, Encoding.UTF8, true);
                    return M3uParser.Parse(reader, sourceId);
                }, ct).ConfigureAwait(false);
            }
        }

        // An empty parse counts as a failure, so the caller sees an error and not an empty source.
        if (list.Count == 0)
            throw new InvalidOperationException("No channels found. Is this a valid M3U playlist?");

        // N0 adds group separators, so 12345 channels reads as "12,345 channels" in an English
        // culture.
        return new LoadResult(list, $"{list.Count:N0} channels", agent);
    }
}
