using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BeastXtreamPlayer;

// "Volume 80%" pill pinned to the video corner. No commands and nothing to activate: on
// borderless fullscreen VLC, every WPF affordance (HwndHost, popup, window-level WebView2,
// even Panel.ZIndex) sits behind the native surface. A click-through LAYERED window
// composited on top of the VLC window displays reliably. Only ever shown on demand.
internal sealed class Osd : Window
{
    readonly TextBlock _text;
    readonly DispatcherTimer _hide = new();
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hwnd, int index);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    public Osd(Window owner)
    {
        _text = new TextBlock { Foreground = Brushes.White, FontSize = 24, FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Segoe UI"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 720 };
        Owner = owner; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true; Background = Brushes.Transparent;
        // The window never takes focus or clicks, so keys and mouse keep going to the player
        // window underneath.
        ShowInTaskbar = false; ShowActivated = false; Focusable = false; IsHitTestVisible = false;
        // IsHitTestVisible only covers WPF; Windows itself hands a click on the pill on to the window
        // below, and never activates this one, once it has WS_EX_TRANSPARENT and WS_EX_NOACTIVATE.
        SourceInitialized += (_, _) => { var h = new System.Windows.Interop.WindowInteropHelper(this).Handle; SetWindowLong(h, -20, GetWindowLong(h, -20) | 0x20 | 0x08000000); };
        SizeToContent = SizeToContent.WidthAndHeight;
        Content = new Border { Background = new SolidColorBrush(Color.FromArgb(214, 13, 14, 19)), BorderBrush = new SolidColorBrush(Color.FromRgb(255, 122, 43)), BorderThickness = new Thickness(0, 0, 0, 3), CornerRadius = new CornerRadius(10), Padding = new Thickness(18, 10, 18, 10), Child = _text };
        // The timer fires once per Flash; stopping it in the tick keeps it from firing again.
        _hide.Tick += (_, _) => { _hide.Stop(); Hide(); };
    }

    public void Flash(string text, FrameworkElement anchor, int ms = 1800)
    {
        try
        {
            _text.Text = text;
            // When the anchor is not on screen, nothing is shown, but the text is still updated
            // for the next flash.
            var src = PresentationSource.FromVisual(anchor); if (src?.CompositionTarget == null || !anchor.IsVisible) return;
            // PointToScreen returns device pixels, while Left and Top take WPF units. Without this
            // conversion, at 150% scaling the pill would land 1.5 times too far from the corner.
            var pt = src.CompositionTarget.TransformFromDevice.Transform(anchor.PointToScreen(new Point(0, 0)));
            Left = pt.X + 24; Top = pt.Y + 24;
            if (!IsVisible) Show();
            _hide.Stop();                                                 // rapid +/- restarts the clock
            _hide.Interval = TimeSpan.FromMilliseconds(ms);
            _hide.Start();
        }
        catch { }
    }

    public void Dismiss() { _hide.Stop(); try { Hide(); } catch { } }
}
