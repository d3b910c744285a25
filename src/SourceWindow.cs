/*
 * A dialog that gathers a source in one of three ways: Xtream fields, an M3U link or file, or a
 * phone that submits settings to a local PhoneInputServer whose URL is shown as a QR code. Build
 * checks the form and turns it into a SourceConfig. ConnectAsync then loads that config through
 * SourceLoader, and on success it sets Result and Data and closes the dialog with DialogResult
 * true. The _busy flag allows one connection at a time, and _cts lets Cancel or closing the window
 * stop a load that is still running. In edit mode the fields are filled from the existing source
 * and its Id is kept.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using QRCoder;

namespace BeastXtreamPlayer;

/// <summary>
/// Loads a provider either by pasting the Xtream details, by handing over an
/// M3U link, or by scanning a QR code with your phone.
/// </summary>
public partial class SourceWindow : Window
{
    private readonly SourceConfig? _edit;
    private PhoneInputServer? _phone;
    private CancellationTokenSource? _cts;
    private bool _busy;
    /// <summary>
    /// Set to true only after InitializeComponent, so Mode_Checked ignores check events raised
    /// while the XAML is still loading.
    /// </summary>
    private bool _init;

    /// <summary>The source that was made or changed.</summary>
    public SourceConfig? Result { get; private set; }
    /// <summary>What came down for this source.</summary>
    public LoadResult? Data { get; private set; }

    public SourceWindow(SourceConfig? edit)
    {
        InitializeComponent();
        _edit  = edit;
        _init  = true;

        SourceInitialized += (_, _) => Util.DarkTitleBar(this);
        // Closing the window stops the phone server and cancels any load that is still running.
        Closed += (_, _) => { _phone?.Dispose(); _cts?.Cancel(); };

        if (edit != null)
        {
            Title = "Edit source";
            HeaderText.Text = "Edit source";
            OkBtn.Content = "Save & reconnect";
            NameBox.Text = edit.Name;
            if (edit.Kind == "xtream")
            {
                ServerBox.Text = edit.Server;
                UserBox.Text = edit.Username;
                PassBox.Password = edit.Password;
                FmtHls.IsChecked = edit.Format == "m3u8";
                // Any format other than "m3u8", including an empty one, selects the TS option.
                FmtTs.IsChecked  = edit.Format != "m3u8";
            }
            else
            {
                // Because _init is already true, this check runs Mode_Checked and shows the M3U
                // panel.
                ModeM3u.IsChecked = true;
                M3uBox.Text = edit.Url;
            }
        }
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        if (!_init) return;
        XtreamPanel.Visibility = ModeXtream.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        M3uPanel.Visibility    = ModeM3u.IsChecked    == true ? Visibility.Visible : Visibility.Collapsed;
        PhonePanel.Visibility  = ModePhone.IsChecked  == true ? Visibility.Visible : Visibility.Collapsed;
        // On the phone tab the OK button stays disabled, because a phone submission starts the
        // connection by itself.
        OkBtn.IsEnabled = ModePhone.IsChecked != true && !_busy;
        Say("");
        if (ModePhone.IsChecked == true) StartPhone();
    }

    private void StartPhone()
    {
        // The server is started at most once and keeps running when the user leaves the phone tab
        // and comes back.
        if (_phone != null) return;
        _phone = new PhoneInputServer();
        // Received is passed to the UI thread through the Dispatcher before OnPhone touches any
        // controls.
        _phone.Received += cfg => Dispatcher.BeginInvoke(() => OnPhone(cfg));
        if (_phone.Start(out string err))
        {
            PhoneUrl.Text = _phone.Url;
            QrImage.Source = MakeQr(_phone.Url);
            PhoneStatus.Text = "Waiting for your phone…";
            PhoneStatus.Foreground = (Brush)FindResource("MutedBrush");
        }
        else
        {
            _phone.Dispose();
            // Clearing the field after a failed start lets a later switch back to the phone tab
            // try again.
            _phone = null;
            PhoneStatus.Text = "⚠ " + err;
            PhoneStatus.Foreground = (Brush)FindResource("BadBrush");
        }
    }

    private static BitmapImage MakeQr(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Each QR module is drawn 12 pixels wide, in opaque black on opaque white RGBA.
        var png = new PngByteQRCode(data).GetGraphic(12, new byte[] { 0, 0, 0, 255 },
                                                     new byte[] { 255, 255, 255, 255 });
        var img = new BitmapImage();
        using (var ms = new System.IO.MemoryStream(png))
        {
            img.BeginInit();
            // OnLoad decodes the whole PNG during EndInit, so the MemoryStream can be disposed
            // straight away; Freeze makes the image immutable.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            img.EndInit();
            img.Freeze();
        }
        return img;
    }

    private async void OnPhone(SourceConfig cfg)
    {
        // Submissions that arrive while a connection is running are dropped.
        if (_busy) return;
        // Show what came down the wire, then connect with it.
        NameBox.Text = cfg.Name;
        if (cfg.Kind == "xtream")
        {
            // Checking a mode runs Mode_Checked, which hides the phone panel; the phone server
            // stays alive until the window closes.
            ModeXtream.IsChecked = true;
            ServerBox.Text = cfg.Server;
            UserBox.Text   = cfg.Username;
            PassBox.Password = cfg.Password;
            FmtHls.IsChecked = cfg.Format == "m3u8";
            FmtTs.IsChecked  = cfg.Format != "m3u8";
        }
        else
        {
            ModeM3u.IsChecked = true;
            M3uBox.Text = cfg.Url;
        }
        Say("✓ Received from your phone – connecting…", ok: true);
        await ConnectAsync();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Playlists (*.m3u;*.m3u8)|*.m3u;*.m3u8|All files|*.*"
        };
        if (dlg.ShowDialog(this) == true)
            M3uBox.Text = dlg.FileName;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        // Setting DialogResult closes the window, and the Closed handler then disposes the phone
        // server.
        DialogResult = false;
    }

    private async void Ok_Click(object sender, RoutedEventArgs e) => await ConnectAsync();

    private void Say(string text, bool bad = false, bool ok = false)
    {
        Msg.Text = text;
        // bad wins over ok, and with neither set the accent brush is used.
        Msg.Foreground = (Brush)FindResource(bad ? "BadBrush" : ok ? "GoodBrush" : "AccentSolid");
    }

    /// <summary>Builds the source config from the form (no network).</summary>
    private SourceConfig? Build(out string error)
    {
        error = "";
        string name = NameBox.Text.Trim();
        SourceConfig cfg;

        if (ModeXtream.IsChecked == true)
        {
            string server = ServerBox.Text.Trim();
            string user = UserBox.Text.Trim();
            string pass = PassBox.Password.Trim();
            if (server.Length == 0 || user.Length == 0 || pass.Length == 0)
            {
                error = "Please fill in server, username and password."; return null;
            }
            cfg = new SourceConfig
            {
                Kind = "xtream", Server = server, Username = user, Password = pass,
                Format = FmtHls.IsChecked == true ? "m3u8" : "ts"
            };
        }
        else if (ModeM3u.IsChecked == true)
        {
            // Surrounding quotes are removed, as they appear when a path is pasted with quotes
            // around it.
            string m3u = M3uBox.Text.Trim().Trim('"');
            if (m3u.Length == 0) { error = "Paste a playlist link or choose a file."; return null; }
            // A URL is first offered to Xtream.TryFromM3uUrl, which may turn it into an xtream
            // config; if it cannot, the URL is kept as a plain m3u source.
            if (m3u.Contains("://"))
                cfg = Xtream.TryFromM3uUrl(m3u, out var fromUrl) ? fromUrl
                    : new SourceConfig { Kind = "m3u", Url = m3u };
            else if (System.IO.File.Exists(m3u))
                cfg = new SourceConfig { Kind = "m3u", Url = m3u };
            else
            {
                error = "That doesn't look like a link (http://…) and the file wasn't found."; return null;
            }
        }
        else
        {
            error = "Scan the QR code with your phone, or pick another tab."; return null;
        }

        // Editing keeps the original Id, so the result stands for the same source.
        if (_edit != null) cfg.Id = _edit.Id;
        if (name.Length == 0)
        {
            // The default name is the Xtream server's host, the file name without extension (a
            // file sports.m3u gives "sports"), or the URL's host, and "My IPTV" if all of these
            // come out empty.
            name = cfg.Kind == "xtream" ? Util.HostOf(cfg.Server)
                 : System.IO.File.Exists(cfg.Url) ? System.IO.Path.GetFileNameWithoutExtension(cfg.Url)
                 : Util.HostOf(cfg.Url);
            if (name.Length == 0) name = "My IPTV";
        }
        cfg.Name = name;
        return cfg;
    }

    private async Task ConnectAsync()
    {
        if (_busy) return;
        var cfg = Build(out string err);
        if (cfg == null) { Say(err, bad: true); return; }

        _busy = true;
        OkBtn.IsEnabled = false;
        Say("Connecting…");
        // A new token source is made for each attempt, so Cancel and Closed cancel only the
        // current load.
        _cts = new CancellationTokenSource();

        try
        {
            // The Progress is created on the UI thread, so the reports it passes to Say are shown
            // there.
            var progress = new Progress<string>(m => Say(m));
            var data = await SourceLoader.LoadAsync(cfg, progress, _cts.Token);
            Result = cfg;
            Data = data;
            DialogResult = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            App.Log(ex.ToString());
            Say("⚠ " + ex.Message, bad: true);
        }
        finally
        {
            _busy = false;
            // OK is enabled again after a failure, except on the phone tab.
            OkBtn.IsEnabled = ModePhone.IsChecked != true;
        }
    }
}
