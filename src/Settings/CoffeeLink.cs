/*
 * A borderless button styled as a settings-row link: an accent-coloured icon beside a label,
 * underlined while the mouse is over it. A click passes Address to Open, and the control reports
 * itself to UI Automation as a hyperlink.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Deck.Foundation;
using Deck.Resources;
using Path = System.Windows.Shapes.Path;

namespace Deck.Settings;

/// <summary>A quiet navigation-row link to support Deck.</summary>
internal sealed class CoffeeLink : Button
{
    /// <summary>
    /// Parsed once and frozen, so every instance can share the same geometry.
    /// </summary>
    private static readonly Geometry Mug = Freeze(Geometry.Parse(
        "M4.5 8h11v6a5 5 0 0 1-5 5h-1a5 5 0 0 1-5-5z M15.5 9.5h1.3a2.4 2.4 0 0 1 0 4.8h-1.6 " +
        "M10 15.6l-2.1-2a1.25 1.25 0 0 1 2.1-1.4 1.25 1.25 0 0 1 2.1 1.4z"));

    /// <summary>
    /// Cached per thread, since a parsed template is a dispatcher object tied to the thread that
    /// created it.
    /// </summary>
    [ThreadStatic] private static ControlTemplate? s_template;
    private readonly TextBlock _text;

    public static string Address => Website.CoffeeUrl(CultureInfo.CurrentUICulture);

    /// <summary>
    /// Defaults to Browser.Open; an object initializer can substitute another action.
    /// </summary>
    internal Action<string> Open { get; init; } = Browser.Open;

    public CoffeeLink()
    {
        // A transparent border, unlike a null background, takes mouse hits across the whole padded
        // row rather than only the icon and text.
        Template = s_template ??= (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">" +
            "<Border Background=\"Transparent\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter VerticalAlignment=\"Center\" />" +
            "</Border></ControlTemplate>");
        Cursor = Cursors.Hand;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Padding = new(0, 2, 0, 2);

        Path mark = new() { Data = Mug, StrokeThickness = 1.7, Stretch = Stretch.None,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round };
        // Resource references keep the stroke and the text following the accent brush when the
        // theme's resources change.
        mark.SetResourceReference(Shape.StrokeProperty, "AccentTextFillColorPrimaryBrush");
        // The Viewbox scales the 24 by 24 canvas down to 16 pixels, and Stretch None keeps the
        // path at canvas coordinates.
        Viewbox glyph = new() { Width = 16, Height = 16,
            Child = new Canvas { Width = 24, Height = 24, Children = { mark } },
            Margin = new(0, 0, 8, 0) };
        _text = new() { Text = Strings.Settings_BuyCoffee, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center };
        _text.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        DockPanel.SetDock(glyph, Dock.Left);
        Content = new DockPanel { Children = { glyph, _text } };
        ToolTip = Address;
        AutomationProperties.SetName(this, Strings.Settings_BuyCoffee);
        MouseEnter += (_, _) => _text.TextDecorations = TextDecorations.Underline;
        MouseLeave += (_, _) => _text.TextDecorations = null;
        Click += (_, _) => Open(Address);
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new LinkPeer(this);
    }

    private static Geometry Freeze(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Keeps the button's invoke behaviour but reports the control type and class name as a
    /// hyperlink.
    /// </summary>
    private sealed class LinkPeer(Button owner) : ButtonAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.Hyperlink;
        }

        protected override string GetClassNameCore()
        {
            return "Hyperlink";
        }
    }
}
