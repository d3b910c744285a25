namespace BeastXtreamPlayer;

public sealed record CountryItem(string Code, string Label, int Count);
public sealed record GroupItem(string Name, int Count, string Label = "")
{
    /// <summary>
    /// A null Name stands for all groups, so Title falls back to "All".
    /// </summary>
    public string Title => Label.Length > 0 ? Label : Name ?? "All";
    public string Display => Name == null ? $"All groups ({Count:N0})" : $"{Name}  ·  {Count:N0}";
    public override string ToString() => Display;
}
