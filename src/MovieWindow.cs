using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace BeastXtreamPlayer;

internal sealed partial class MovieWindow
{
    /// <summary>
    /// Shows what the list entry knows at once and the provider's details once they come.
    /// DialogResult true means Play (or Resume).
    /// </summary>
    public MovieWindow(SourceConfig src, Channel item, Settings s) : base(item.Name)
    {
        _src = src;
        _item = item;
        _s = s;
        Width = 720;
        SizeToContent = SizeToContent.Height;
        Head.Margin = new Thickness(20, 120, 20, 20);

        _play = Btn();
        _play.IsDefault = true;
        _fav = Btn();
        _trailer = Btn();
        _trailer.Content = "▶  Trailer";
        _trailer.Visibility = Visibility.Collapsed;
        _play.Click += (_, _) => DialogResult = true;
        _fav.Click += (_, _) =>
        {
            _item.IsFavorite = !_item.IsFavorite;
            if (_item.IsFavorite) _s.Favorites.Add(_item.FavKey);
            else _s.Favorites.Remove(_item.FavKey);
            _s.Save();
            SyncButtons();
        };
        _trailer.Click += (_, _) =>
        {
            if (_trailerUrl != null) Process.Start(new ProcessStartInfo(_trailerUrl) { UseShellExecute = true });
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        buttons.Children.Add(_play);
        buttons.Children.Add(_fav);
        buttons.Children.Add(_trailer);
        Info.Children.Add(buttons);
        Root.Children.Add(Head);

        ShowEntry(item);
        SyncButtons();
        Loaded += async (_, _) => await LoadAsync();
    }

    static Button Btn() => new() { Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0) };
}
