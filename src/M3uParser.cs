using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BeastXtreamPlayer;

/// <summary>Reads an M3U / M3U Plus playlist into channels.</summary>
internal static class M3uParser
{
    static readonly Regex Attr = new(@"([\w-]+)=""([^""]*)""");

    /// <summary>
    /// Every entry of the playlist, in its own order and Prepare'd. Movie and series addresses
    /// ("/movie/", "/series/") give the kinds "vod" and "series"; everything else is live.
    /// </summary>
    public static List<Channel> Parse(TextReader reader, string sourceId)
    {
        var list = new List<Channel>();
        string? info = null, extGroup = null;
        int liveNo = 0;
        for (string? line; (line = reader.ReadLine()) != null;)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase)) { info = line; extGroup = null; continue; }
            if (line.StartsWith("#EXTGRP:", StringComparison.OrdinalIgnoreCase)) { extGroup = line[8..].Trim(); continue; }
            if (line.StartsWith('#')) continue;

            // The address line closes the entry, with or without an #EXTINF before it.
            var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string name = "";
            if (info != null)
            {
                // The display name follows the first comma outside the quoted attributes, and may hold
                // commas of its own.
                foreach (Match m in Attr.Matches(info)) attrs[m.Groups[1].Value] = m.Groups[2].Value.Trim();
                int comma = FirstCommaOutsideQuotes(info);
                name = comma >= 0 ? info[(comma + 1)..].Trim() : "";
            }
            if (name.Length == 0) name = attrs.GetValueOrDefault("tvg-name", "");
            if (name.Length == 0) name = line;

            string kind = line.Contains("/movie/", StringComparison.OrdinalIgnoreCase) ? "vod"
                        : line.Contains("/series/", StringComparison.OrdinalIgnoreCase) ? "series" : "live";
            int number = 0;
            if (kind == "live")
                number = int.TryParse(attrs.GetValueOrDefault("tvg-chno"), out var chno) && chno > 0 ? chno : ++liveNo;

            var c = new Channel
            {
                // The address's hash: the same entry keeps its id, and its favourite, across reloads.
                Id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(line)))[..16].ToLowerInvariant(),
                Name = name,
                Url = line,
                Group = attrs.GetValueOrDefault("group-title") is { Length: > 0 } g ? g : extGroup ?? "",
                Logo = attrs.GetValueOrDefault("tvg-logo", ""),
                EpgId = attrs.GetValueOrDefault("tvg-id", ""),
                Kind = kind,
                Number = number,
                Order = list.Count,
            };
            c.Prepare(sourceId);
            list.Add(c);
            info = null; extGroup = null;
        }
        return list;
    }

    static int FirstCommaOutsideQuotes(string s)
    {
        bool quoted = false;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '"') quoted = !quoted;
            else if (s[i] == ',' && !quoted) return i;
        }
        return -1;
    }
}
