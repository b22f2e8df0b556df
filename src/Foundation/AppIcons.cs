using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Deck.Foundation;

/// <summary>
/// The app's icon: a light .ico whose frames serve the window and taskbar icon and headings, and small
/// 16 and 32 px .pngs in a dark and a light build.
/// </summary>
public static class AppIcons
{
    /// <summary>
    /// Built on first use and then kept. Frame decodes the .ico again on every call, so LogoImage
    /// gets a fresh frame each time.
    /// </summary>
    private static ImageSource s_logo;

    /// <summary>
    /// The icon for this app's windows and taskbar - 256 from the .ico, frozen since it's shared between windows.
    /// </summary>
    public static ImageSource Logo => s_logo ?? (s_logo = Frame(256));

    /// <summary>
    /// The icon as an Image of the given size.
    /// </summary>
    public static Image LogoImage(int size) => new() { Source = Frame(size), Width = size, Height = size };

    /// <summary>
    /// The small icon in the `dark` or `light` build - 32px when <paramref name="scale"/> is 1.5 or more,
    /// for a 150% display, otherwise 16px.
    /// </summary>
    public static ImageSource Small(bool dark, double scale = 1.0)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri($"pack://application:,,,/Deck;component/assets/icons/belsarel-deck/kit4/small/{(dark ? "dark" : "light")}/{(scale >= 1.5 ? 32 : 16)}.png");
        // OnLoad reads the whole image at EndInit, so no stream is held open afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();

        return image;
    }

    // The .ico's smallest frame at least as wide as asked, or its widest when none is.
    private static ImageSource Frame(int size)
    {
        var icon = BitmapDecoder.Create(
            new Uri("pack://application:,,,/Deck;component/assets/icons/belsarel-deck/kit4/deck-light.ico"),
            BitmapCreateOptions.None,
            BitmapCacheOption.OnLoad);
        // For example, with 16, 32, 48 and 256 px frames, 40 gets 48 and 512 gets 256.
        var frame = icon.Frames.Where(f => f.PixelWidth >= size).OrderBy(f => f.PixelWidth).FirstOrDefault()
            ?? icon.Frames.OrderByDescending(f => f.PixelWidth).First();
        // Frozen so one frame can serve several windows.
        frame.Freeze();

        return frame;
    }
}
