/*
 * Shows a modal detail dialog for one series and lets the user choose an episode to play. The
 * constructor builds the layout in code on top of DetailBase and hooks the events. Loaded starts
 * LoadAsync, which fetches series info and seasons, fills the text fields and sets the season box.
 * Its SelectionChanged refills the episode list through FillEpisodes. A double-click or Enter
 * stores the chosen episode in Picked and sets DialogResult. RowSelector, also here, chooses
 * between a poster template and a list template for channel rows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using static BeastXtreamPlayer.Xtream;

namespace BeastXtreamPlayer;

/// <summary>Series detail: poster + description + season/episode picker. The picked episode is returned through the dialog result.</summary>
internal sealed class SeriesWindow : DetailBase
{
    private readonly SourceConfig _src;
    private readonly Channel _series;
    private readonly Dictionary<string, long> _progress;
    private readonly ComboBox _seasonBox;
    private readonly ListBox _list;
    private readonly TextBlock _status;
    private List<(int Num, List<Episode> Eps)> _seasons = [];
    public Episode? Picked { get; private set; }
    public List<Episode> All { get; private set; } = [];

    /// <summary>
    /// The key for _progress is prefixed with the source id, so the same episode id from two
    /// sources gets separate entries.
    /// </summary>
    private string EpKey(Episode e) => _src.Id + ":ep:" + e.Id;

    /// <summary>An episode row: thumbnail, number, title, duration or resume point, and a bar once started.</summary>
    private static readonly DataTemplate RowTemplate = (DataTemplate)XamlReader.Parse("""
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                      xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
            <Grid Margin="0,4">
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width="Auto"/>
                    <ColumnDefinition Width="36"/>
                    <ColumnDefinition Width="*"/>
                </Grid.ColumnDefinitions>
                <Image x:Name="Thumb" Source="{Binding Thumb}" Width="112" Height="63" Margin="0,0,10,0" Stretch="UniformToFill"/>
                <TextBlock Grid.Column="1" Text="{Binding Number}" FontSize="15" Opacity="0.6" VerticalAlignment="Center"/>
                <StackPanel Grid.Column="2" VerticalAlignment="Center">
                    <TextBlock Text="{Binding Title}" FontSize="13.5" FontWeight="SemiBold" TextTrimming="CharacterEllipsis"/>
                    <TextBlock Text="{Binding Sub}" FontSize="12" Opacity="0.7" Margin="0,2,0,0"/>
                    <ProgressBar Value="{Binding Progress}" Maximum="100" Height="3" Margin="0,4,0,0" BorderThickness="0"/>
                </StackPanel>
            </Grid>
            <DataTemplate.Triggers>
                <DataTrigger Binding="{Binding HasThumb}" Value="False">
                    <Setter TargetName="Thumb" Property="Visibility" Value="Collapsed"/>
                </DataTrigger>
            </DataTemplate.Triggers>
        </DataTemplate>
        """);

    public SeriesWindow(SourceConfig src, Channel series, Dictionary<string, long> progress) : base(series.Name)
    {
        _src = src;
        _series = series;
        _progress = progress;
        Width = 760;
        Height = 700;

        _seasonBox = new ComboBox { Width = 160, Margin = new Thickness(0, 0, 12, 0) };
        _status = new TextBlock { Foreground = Res("MutedBrush"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        _list = new ListBox
        {
            ItemTemplate = RowTemplate,
            Background = Res("Panel2Brush"),
            Foreground = Res("TextBrush"),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(20, 8, 20, 20),
        };
        // Turning off horizontal scrolling makes stretched rows take the list width, so long
        // titles are trimmed with an ellipsis instead of widening the row.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _seasonBox.SelectionChanged += SeasonBox_SelChanged;
        _list.MouseDoubleClick += List_DoubleClick;
        _list.KeyDown += List_KeyDown;
        // The fetch is deferred until the window has loaded, not started inside the constructor.
        Loaded += Detail_Loaded;

        // The head over the backdrop, then the season picker and its status, then the episodes.
        var picker = new DockPanel { Margin = new Thickness(20, 16, 20, 0) };
        picker.Children.Add(_seasonBox);
        picker.Children.Add(_status);
        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Head stays in row 0, the default row.
        Grid.SetRow(picker, 1);
        Grid.SetRow(_list, 2);
        body.Children.Add(Head);
        body.Children.Add(picker);
        body.Children.Add(_list);
        Root.Children.Add(body);

        ShowEntry(series);
    }

    private async Task LoadAsync()
    {
        _status.Text = "Loading episodes…";
        try
        {
            var (info, seasons) = await LoadSeriesAsync(_src, _series, Cts.Token);
            // A fetched plot wins; when there is none and the series has no plot of its own, the
            // text is cleared.
            if (info.Plot.Length > 0) Plot.Text = info.Plot;
            else if (string.IsNullOrWhiteSpace(_series.Plot)) Plot.Text = "";
            // Fetched year and rating are preferred, with the series' own values as fallback; 3
            // seasons gives "3 seasons", 1 gives "1 season", 0 gives an empty part.
            Meta.Text = Join(info.Year.Length > 0 ? info.Year : _series.Year, info.Genre,
                Rating(info.Rating > 0 ? info.Rating : _series.Rating),
                seasons.Count > 0 ? seasons.Count + (seasons.Count > 1 ? " seasons" : " season") : "");
            // Only non-empty Cast and Director lines are kept; if both are empty the text is
            // empty.
            Cast.Text = string.Join("\n", new[] { info.Cast.Length > 0 ? "Cast: " + info.Cast : "",
                info.Director.Length > 0 ? "Director: " + info.Director : "" }.Where(x => x.Length > 0));
            if (info.Backdrop.Length > 0) SetHero(info.Backdrop);
            // The fetched cover is used as the poster only when the series has no logo.
            if (_series.Logo.Length == 0 && info.Cover.Length > 0) SetPoster(info.Cover);

            _seasons = seasons;
            // All flattens every season's episodes in season order and is public for the caller.
            All = seasons.SelectMany(s => s.Eps).ToList();
            if (All.Count == 0)
            {
                _status.Text = "No episodes found for this series.";
                return;
            }
            // Season number 0 is labelled "Specials".
            _seasonBox.ItemsSource = seasons.Select(s => s.Num == 0 ? "Specials" : "Season " + s.Num).ToList();
            var pick = 0;
            // Picks the last season with any episode in _progress, or else the first. For example,
            // progress in seasons at indices 0 and 1 of three picks index 1. Setting SelectedIndex
            // raises SelectionChanged, which fills the list.
            for (int i = 0; i < seasons.Count; i++)
                if (seasons[i].Eps.Any(e => _progress.ContainsKey(EpKey(e)))) pick = i;
            _seasonBox.SelectedIndex = pick;
            _status.Text = $"{All.Count} episodes  ·  click an episode to play";
            _list.Focus();
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            _status.Text = "⚠ " + e.Message;
            // On failure the series' own plot is shown again in place of whatever was there.
            Plot.Text = string.IsNullOrWhiteSpace(_series.Plot) ? "" : _series.Plot;
        }
    }

    private void FillEpisodes()
    {
        int idx = _seasonBox.SelectedIndex;
        // Guards against no selection (-1) and against an index outside the loaded seasons.
        if (idx < 0 || idx >= _seasons.Count) return;
        var rows = _seasons[idx].Eps.Select(e =>
        {
            _progress.TryGetValue(EpKey(e), out var pos);
            // A resume point is only shown when the stored position is above 10,000. The bar is
            // then full (100), otherwise empty, not proportional.
            string sub = Join(e.Duration, pos > 10_000 ? "▶ resume " + Fmt(pos) : "");
            // Numbers of 0 or below are shown as "0".
            return new Row(e, (e.Number > 0 ? e.Number : 0).ToString(), e.Title, sub,
                e.Image.Length > 0 ? Util.Picture(e.Image, 185) : null, pos > 10_000 ? 100 : 0, e.Image.Length > 0);
        }).ToList();
        _list.ItemsSource = rows;
        // Selects the first started episode, or else the first row. With progress only on row 4,
        // row 4 is selected; with none, FindIndex gives -1 and Math.Max makes it 0. An empty list
        // gets -1.
        int pick = rows.FindIndex(r => r.Progress > 0);
        _list.SelectedIndex = rows.Count == 0 ? -1 : Math.Max(0, pick);
        if (_list.SelectedItem != null) _list.ScrollIntoView(_list.SelectedItem);
    }

    /// <summary>
    /// Does nothing without a selection; setting DialogResult ends the modal dialog with Picked
    /// set.
    /// </summary>
    private void Pick() { if (_list.SelectedItem is Row r) { Picked = r.Ep; DialogResult = true; } }

    private void List_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element. A double-click on the scroll bar is ignored, and a
        // click on a row selects that row before picking it.
        for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is ScrollBar) return;
            if (d is ListBoxItem item) { _list.SelectedItem = item.DataContext; Pick(); return; }
        }
    }
    private void List_KeyDown(object sender, KeyEventArgs e)
    {
        // Marking Enter handled stops it from being processed further.
        if (e.Key == Key.Enter) { Pick(); e.Handled = true; }
    }
    private void SeasonBox_SelChanged(object sender, SelectionChangedEventArgs e) => FillEpisodes();
    /// <summary>
    /// async void is needed for an event handler; LoadAsync catches its own exceptions.
    /// </summary>
    private async void Detail_Loaded(object sender, RoutedEventArgs e) => await LoadAsync();

    /// <summary>
    /// Property names must match the bindings in RowTemplate.
    /// </summary>
    private sealed record Row(Episode Ep, string Number, string Title, string Sub, ImageSource? Thumb, double Progress, bool HasThumb);
}

/// <summary>Row template chooser: poster rows for movies and series folders, list rows for everything else.</summary>
public sealed class RowSelector : DataTemplateSelector
{
    public DataTemplate? Live { get; set; }
    public DataTemplate? Poster { get; set; }
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        => item is Channel ch && (ch.Kind == "vod" || (ch.Kind == "series" && ch.Url.Length == 0)) ? Poster! : Live!;
}
