namespace Deck.Foundation;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// Plumbing shared by the Deck windows. Nothing here knows what is in them.
public static class Ui
{
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Each thread builds and keeps its own style.
    /// </summary>
    [ThreadStatic]
    private static Style? s_icon;

    /// A table row's leading glyph: the icon font, centred vertically.
    public static Style IconStyle => s_icon ??= MakeIconStyle();

    /// A page body behind a scroller that scrolls up and down, never sideways.
    public static ScrollViewer Scrolling(UIElement body) => new()
    {
        Content = body,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Focusable = false,
    };

    /// <summary>
    /// Sealed once built, so the shared style cannot be changed by any window using it.
    /// </summary>
    private static Style MakeIconStyle()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, IconFont));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Seal();
        return style;
    }
}
