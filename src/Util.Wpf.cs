using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BeastXtreamPlayer;

/// <summary>The WPF helpers: the dark title bar and pictures from the provider.</summary>
internal static partial class Util
{
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>Asks Windows for the dark title bar that goes with the dark window.</summary>
    public static void DarkTitleBar(Window w)
    {
        // DWMWA_USE_IMMERSIVE_DARK_MODE. Windows versions without it leave the bar as it is.
        int on = 1;
        try { DwmSetWindowAttribute(new WindowInteropHelper(w).Handle, 20, ref on, sizeof(int)); }
        catch { }
    }

    /// <summary>
    /// The picture at url, decoded at decodeWidth pixels wide and downloaded in the background;
    /// null for no address or one that isn't a web or file address.
    /// </summary>
    public static ImageSource? Picture(string url, int decodeWidth)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https" or "file"))
            return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = uri;
            img.DecodePixelWidth = decodeWidth;
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            return img;
        }
        catch { return null; }
    }
}
