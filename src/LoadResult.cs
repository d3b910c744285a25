using System.Collections.Generic;

namespace BeastXtreamPlayer;

/// <summary>
/// What one load of a source gives: its channels, the status line shown after the load and in
/// "Account info", and the user agent the provider answered to.
/// </summary>
public sealed record LoadResult(List<Channel> Channels, string Info, string UserAgent);
