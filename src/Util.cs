using System;
using System.Globalization;
using System.Text;

namespace BeastXtreamPlayer;

/// <summary>Text helpers for sorting, search and names. The WPF helpers are in Util.Wpf.cs.</summary>
internal static partial class Util
{
    /// <summary>
    /// Lower case with the accents taken off, so "bbc one" finds "BBC One HD" and "tele" finds
    /// "Télé".
    /// </summary>
    public static string Fold(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text.ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Folded, with leading symbols dropped, so "★ Arte" sorts under "a".
    /// </summary>
    public static string SortKey(string text)
    {
        var key = Fold(text);
        int i = 0;
        while (i < key.Length && !char.IsLetterOrDigit(key[i])) i++;
        return key[i..];
    }

    /// <summary>
    /// The host of a server or link, with or without its scheme; empty when there is none.
    /// "http://tv.example.com:8080/get.php" and "tv.example.com:8080" both give "tv.example.com".
    /// </summary>
    public static string HostOf(string url)
    {
        url = url.Trim();
        if (!url.Contains("://")) url = "http://" + url;
        return Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "";
    }
}
