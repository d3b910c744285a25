using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BeastXtreamPlayer;

/// <summary>A newer release: its version, where to download it, and what changed.</summary>
public sealed record UpdateInfo(string Version, string Url, string Notes);

/// <summary>
/// Asks the address in update.url, next to the program, for the newest release. The address
/// answers {"version": "1.1.0", "url": "…", "notes": "…"}.
/// </summary>
internal static class Updater
{
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    static string Address
    {
        get
        {
            var f = Path.Combine(AppContext.BaseDirectory, "update.url");
            return File.Exists(f) ? File.ReadAllText(f).Trim() : "";
        }
    }

    public static bool Enabled => Address.Length > 0;

    /// <summary>This build's version, "1.0.0".</summary>
    public static string CurrentText => (typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0)).ToString(3);

    /// <summary>
    /// The newer release, or null when this build is current. The automatic check asks at most
    /// once a day and keeps quiet about the version the user skipped; a manual one always asks
    /// and shows it. A failure throws.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(Settings s, bool manual, CancellationToken ct)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!manual && now - s.LastUpdateCheck < 24 * 3600) return null;

        var (response, _) = await Net.GetAsync(Address, "BeastXtreamPlayer/" + CurrentText, ct).ConfigureAwait(false);
        UpdateInfo? info;
        using (response)
            info = JsonSerializer.Deserialize<UpdateInfo>(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false), Json);
        s.LastUpdateCheck = now;
        s.Save();

        if (info == null || !Version.TryParse(info.Version, out var latest))
            throw new InvalidDataException("The update address gave no version.");
        if (latest <= Version.Parse(CurrentText)) return null;
        if (!manual && info.Version == s.SkipVersion) return null;
        return info;
    }
}
