using System.Globalization;
using System.Text.RegularExpressions;

namespace BeastXtreamPlayer;

/// <summary>The country part of a provider's group name, for the country strip.</summary>
internal static class Geo
{
    // "UK | News", "FR: Sport", "|DE| Kino": a 2–3 letter upper-case code before a bar or colon,
    // or between two bars.
    static readonly Regex Prefix = new(@"^\s*(?:\|\s*(?<c>[A-Z]{2,3})\s*\||(?<c>[A-Z]{2,3})\s*[|:])\s*(?<rest>.*)$");

    /// <summary>
    /// (country code, the rest of the name). A group with no country gives an empty code and the
    /// whole name.
    /// </summary>
    public static (string, string) Split(string group)
    {
        var m = Prefix.Match(group);
        return m.Success ? (m.Groups["c"].Value, m.Groups["rest"].Value.Trim()) : ("", group.Trim());
    }

    /// <summary>
    /// "UK" gives "United Kingdom", "FR" gives "France"; a code that names no region stays as it
    /// is, and the empty code gives "Other".
    /// </summary>
    public static string NameOf(string code)
    {
        if (code.Length == 0) return "Other";
        try { return new RegionInfo(code == "UK" ? "GB" : code).EnglishName; }
        catch (System.ArgumentException) { return code; }
    }
}
