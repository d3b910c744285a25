/*
 * Builds detail windows for a catalogue entry. DetailBase lays out a backdrop image under a
 * gradient scrim, a rounded poster, and a column for title, meta, plot and cast, and it supplies
 * the text helpers. MovieWindow fills that layout for a movie. ShowEntry can show the list entry's
 * own data at once, and LoadAsync then overwrites it with fetched VOD info, falling back to the
 * entry's year and rating where the info has none. Cts is cancelled on close, which ends a pending
 * fetch silently.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace BeastXtreamPlayer;

/// <summary>Shared layout for detail windows: hero backdrop, poster, title/meta.</summary>
internal abstract class DetailBase : Window
{
    /// <summary>
    /// FindResource throws when the key is missing, so every brush key used here must exist in the
    /// application resources.
    /// </summary>
    protected static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>
    /// Height starts at 0 so the backdrop takes no space until SetHero has a picture.
    /// </summary>
    protected readonly Image Hero = new()
    {
        Stretch = Stretch.UniformToFill,
        Height = 0,
        VerticalAlignment = VerticalAlignment.Top
    };
    protected readonly Image Poster = new()
    {
        Stretch = Stretch.UniformToFill,
        Width = 128,
        Height = 192
    };
    protected readonly TextBlock TitleText = new()
    {
        FontSize = 21,
        FontWeight = FontWeights.Bold,
        TextWrapping = TextWrapping.Wrap
    };
    protected readonly TextBlock Meta = new()
    {
        FontSize = 12.5,
        Margin = new Thickness(0, 4, 0, 0),
        TextWrapping = TextWrapping.Wrap
    };
    protected readonly TextBlock Plot = new()
    {
        FontSize = 13,
        Margin = new Thickness(0, 10, 0, 0),
        TextWrapping = TextWrapping.Wrap,
        MaxHeight = 118
    };
    protected readonly TextBlock Cast = new()
    {
        FontSize = 12,
        Margin = new Thickness(0, 8, 0, 0),
        TextWrapping = TextWrapping.Wrap,
        MaxHeight = 52,
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    protected readonly Grid Root = new();
    protected readonly StackPanel Info = new() { Margin = new Thickness(16, 0, 0, 0) };
    /// <summary>
    /// Cancelled when the window closes, and passed to the detail fetch so it stops with the
    /// window.
    /// </summary>
    protected readonly CancellationTokenSource Cts = new();

    /// <summary>
    /// The header grid is kept only in Hero.Tag, and the cast breaks if Tag is ever reassigned.
    /// </summary>
    protected Grid Head => (Grid)Hero.Tag;

    protected DetailBase(string title)
    {
        Title = title;
        MinWidth = 460; MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI");
        Background = Res("BgBrush");
        Foreground = Res("TextBrush");
        Meta.Foreground = Res("MutedBrush");
        Plot.Foreground = new SolidColorBrush(Color.FromRgb(207, 211, 224));
        Cast.Foreground = Res("MutedBrush");
        TitleText.Text = title;

        // hero backdrop + gradient scrim
        var scrim = new Rectangle
        {
            Height = 170, VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        // At angle 90 the gradient runs top to bottom: transparent down to 25% of the height, then
        // fading to opaque, so the backdrop blends into the dark background.
        scrim.Fill = new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromArgb(0, 13, 14, 19), 0.25),
            new(Color.FromRgb(13, 14, 19), 1)
        }, 90);

        // A Border's CornerRadius does not clip its child, so the image gets its own 8px rounded
        // clip matching the box.
        Poster.Clip = new RectangleGeometry(new Rect(0, 0, 128, 192), 8, 8);
        var posterBox = new Border
        {
            Width = 128, Height = 192, CornerRadius = new CornerRadius(8),
            Background = Res("Panel2Brush"), VerticalAlignment = VerticalAlignment.Top,
            Child = Poster,
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.6 }
        };

        Info.Children.Add(TitleText);
        Info.Children.Add(Meta);
        Info.Children.Add(Plot);
        Info.Children.Add(Cast);

        // A top margin of 120 pulls the poster and text up over the lower part of the 190px
        // backdrop.
        var head = new Grid
        {
            Margin = new Thickness(20, 120, 20, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(Info, 1);
        head.Children.Add(posterBox);
        head.Children.Add(Info);

        // Only the backdrop and scrim go into Root here; the header is reachable through Head.
        Root.Children.Add(Hero);
        Root.Children.Add(scrim);
        Content = Root;
        Hero.Tag = head;   // keep reference

        SourceInitialized += (_, _) => Util.DarkTitleBar(this);
        Closed += (_, _) => Cts.Cancel();
        PreviewKeyDown += (_, e) =>
        {
            // Setting DialogResult requires the window to have been opened with ShowDialog.
            if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
        };
    }

    /// <summary>
    /// When Util.Picture returns null, the current poster stays in place.
    /// </summary>
    protected void SetPoster(string url)
    {
        var img = Util.Picture(url, 342);
        if (img != null) Poster.Source = img;
    }

    /// <summary>What the list entry already knows, shown until the details come.</summary>
    protected void ShowEntry(Channel c)
    {
        Meta.Text = Join(c.Year, c.Group, Rating(c.Rating));
        Plot.Text = c.Plot;
        SetPoster(c.Logo);
    }

    protected void SetHero(string url)
    {
        var img = Util.Picture(url, 780);
        if (img == null) return;
        Hero.Source = img;
        Hero.Height = 190;
        Hero.Opacity = 0.9;
    }

    /// <summary>
    /// Blank parts are dropped, e.g. ("2019", "", "★ 7.5") gives "2019  ·  ★ 7.5".
    /// </summary>
    protected static string Join(params string[] parts)
        => string.Join("  ·  ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// Zero or negative ratings give "", which Join then skips; 7.46 gives "★ 7.5".
    /// </summary>
    protected static string Rating(double r) => r > 0 ? "★ " + r.ToString("0.0") : "";

    /// <summary>
    /// Hours appear only from one hour up: 3725000 ms gives "1:02:05", 65000 ms gives "1:05".
    /// </summary>
    protected static string Fmt(long ms)
    {
        var t = TimeSpan.FromMilliseconds(ms);
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }
}

/// <summary>Movie detail: poster, plot, cast, trailer, Play/Resume + Favorite.</summary>
internal sealed partial class MovieWindow : DetailBase
{
    private readonly SourceConfig _src;
    private readonly Channel _item;
    private readonly Settings _s;
    private readonly Button _play, _fav, _trailer;
    /// <summary>
    /// Set only when the fetched trailer value passes the ID check in LoadAsync.
    /// </summary>
    private string? _trailerUrl;

    private void SyncButtons()
    {
        // Resume is offered only for saved progress over 10 s; 90000 ms shows "▶  Resume 1:30".
        _play.Content = _s.Progress.TryGetValue(_item.FavKey, out var ms) && ms > 10000
            ? "▶  Resume " + Fmt(ms) : "▶  Play";
        _fav.Content = _item.IsFavorite ? "★  In favorites" : "☆  Favorite";
    }

    private async Task LoadAsync()
    {
        // Cancellation on close is ignored; any other failure clears only the plot and keeps the
        // meta and poster already shown.
        try
        {
            var info = await Xtream.GetVodInfoAsync(_src, _item, Cts.Token);
            Plot.Text = info.Plot;
            // A zero-hour duration loses its "00:" prefix, so "00:45:12" becomes "45:12".
            Meta.Text = Join(
                string.IsNullOrEmpty(info.Year) ? _item.Year : info.Year,
                info.Duration.StartsWith("00:") ? info.Duration[3..] : info.Duration,
                info.Genre,
                Rating(info.Rating > 0 ? info.Rating : _item.Rating),
                info.Country);
            // Cast and director each get a line only when non-empty, and empty lines are filtered
            // out.
            Cast.Text = string.Join("\n", new[]
            {
                info.Cast.Length > 0 ? "Cast: " + info.Cast : "",
                info.Director.Length > 0 ? "Director: " + info.Director : ""
            }.Where(x => x.Length > 0));

            if (info.Backdrop.Length > 0) SetHero(info.Backdrop);
            // The fetched cover is used only when the list entry had no logo, so it never replaces
            // a poster already shown.
            if (_item.Logo.Length == 0 && info.Cover.Length > 0) SetPoster(info.Cover);

            // Only 6 to 20 word characters or hyphens are treated as a YouTube video ID; anything
            // else leaves the trailer button as it was.
            if (System.Text.RegularExpressions.Regex.IsMatch(info.Trailer, @"^[\w-]{6,20}$"))
            {
                _trailerUrl = "https://www.youtube.com/watch?v=" + info.Trailer;
                _trailer.Visibility = Visibility.Visible;
            }
        }
        catch (OperationCanceledException) { }
        catch { Plot.Text = ""; }
    }
}
