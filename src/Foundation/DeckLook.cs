using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace Deck.Foundation;

/// <summary>
/// Deck's own look: its accent colours, also written over Fluent's accent resources, and the styles for
/// the top bar's buttons and workspace tabs.
/// </summary>
public static class DeckLook
{
    /// <summary>
    /// The key of Deck's accent brush.
    /// </summary>
    public const string Accent = "DeckAccent";

    /// <summary>
    /// The key of the colour on the accent fill — the glyphs and text for the accent colour.
    /// </summary>
    public const string OnAccent = "DeckOnAccent";

    /// <summary>
    /// The key of a selected workspace tab's background - the accent at a low opacity.
    /// </summary>
    public const string TabSelected = "DeckTabSelected";

    /// <summary>
    /// The key of a selected workspace tab's border - the accent at a higher opacity.
    /// </summary>
    public const string TabSelectedBorder = "DeckTabSelectedBorder";

    /// <summary>
    /// The accent colour for the dark or the light theme.
    /// </summary>
    public static Color AccentColour(bool dark) =>
        dark ? Color.FromRgb(0x6F, 0x82, 0x94) : Color.FromRgb(0x42, 0x54, 0x65);

    /// <summary>
    /// The colour put on the accent fill, for the dark or the light theme.
    /// </summary>
    public static Color OnAccentColour(bool dark) =>
        dark ? Color.FromRgb(0x0B, 0x11, 0x18) : Colors.White;

    /// <summary>
    /// Adds Deck's styles to a resource dictionary once, and sets Deck's accent brushes and Fluent's
    /// accent brushes in it for the theme.
    /// </summary>
    public static void Apply(ResourceDictionary resources, bool dark)
    {
        // "BarButton" marks that the styles were merged, so a repeat Apply (a theme switch) only
        // rewrites the brushes.
        if (!resources.Contains("BarButton"))
        {
            resources.MergedDictionaries.Add(Styles());
        }

        var accent = AccentColour(dark);
        // Replacing the entries updates everything that uses them through DynamicResource. Only
        // StaticResource users keep the old brush.
        resources[Accent] = Frozen(accent);
        resources[OnAccent] = Frozen(OnAccentColour(dark));
        // The selected background's alpha is 0x3D, about 24%, in dark and 0x29, about 16%, in
        // light.
        resources[TabSelected] = Frozen(Color.FromArgb(dark ? (byte)0x3D : (byte)0x29, accent.R, accent.G, accent.B));
        // The selected border's alpha is 0xB3, about 70%, in dark and 0x8C, about 55%, in light.
        resources[TabSelectedBorder] = Frozen(Color.FromArgb(dark ? (byte)0xB3 : (byte)0x8C, accent.R, accent.G, accent.B));

        // Fluent's accent brushes: the fills take the accent, the texts the accent in the light theme and a
        // lighter steel in the dark one.
        var text = dark ? Color.FromRgb(0x94, 0xA3, 0xB0) : accent;
        foreach (var key in FluentAccentFills)
        {
            resources[key] = Frozen(accent);
        }

        foreach (var key in FluentAccentTexts)
        {
            resources[key] = Frozen(text);
        }

        // Replaces Fluent's text-on-accent colour with Deck's, to match OnAccent.
        resources["TextOnAccentFillColorPrimaryBrush"] = Frozen(OnAccentColour(dark));
    }

    /// <summary>
    /// Sets a settings panel's accent brushes: the accent as text, the colour on the accent, and the
    /// selection - the accent blended at a low opacity over the panel's side colour.
    /// </summary>
    public static void ApplyPanelAccent(FrameworkElement panel, bool dark)
    {
        // Moves 16% of the way from the under colour to the over colour. Under 32 and over 148
        // give 32 + 116 × 0.16 = 50.56, which rounds to 51.
        static byte Mix(byte under, byte over) => (byte)Math.Round(under + (over - under) * 0.16);

        // The same steel Apply uses for Fluent's dark accent texts. Light uses the light accent.
        var text = dark ? Color.FromRgb(0x94, 0xA3, 0xB0) : AccentColour(dark: false);
        var side = SettingsPalette.ColourOf("SetSide", dark);
        var selected = Color.FromRgb(
            Mix(side.R, text.R), Mix(side.G, text.G), Mix(side.B, text.B));
        var textBrush = Frozen(text);
        // Element resources take precedence within the panel's subtree. Inside the panel, Fluent's
        // default accent fill becomes the text colour, not the accent.
        foreach (var key in new[] { "SetAccent", "AccentTextFillColorPrimaryBrush", "AccentFillColorDefaultBrush" })
        {
            panel.Resources[key] = textBrush;
        }

        panel.Resources["SetOnAccent"] = Frozen(OnAccentColour(dark));
        panel.Resources["SetSelected"] = Frozen(selected);
    }

    /// <summary>
    /// A frozen brush can't change, so new colours need a new brush. In exchange, one brush can be
    /// shared by many elements.
    /// </summary>
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();

        return brush;
    }

    /// <summary>
    /// The styles look up the Fluent keys through DynamicResource, so they follow theme changes.
    /// Apply parses them only once per dictionary.
    /// </summary>
    private static ResourceDictionary Styles() => (ResourceDictionary)XamlReader.Parse("""
        <ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                    xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
          <!-- A command in the top bar: flat glyph (and text) on the bar's own background, a rounded hover background. -->
          <Style x:Key="BarButton" TargetType="Button">
            <Setter Property="Foreground" Value="{DynamicResource TextFillColorPrimaryBrush}" />
            <Setter Property="Background" Value="Transparent" />
            <Setter Property="Height" Value="32" />
            <Setter Property="MinWidth" Value="36" />
            <Setter Property="Padding" Value="8,0" />
            <Setter Property="FontSize" Value="14" />
            <Setter Property="Template"><Setter.Value>
              <ControlTemplate TargetType="Button">
                <Border x:Name="Back" Background="{TemplateBinding Background}" CornerRadius="4" Padding="{TemplateBinding Padding}">
                  <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" />
                </Border>
                <ControlTemplate.Triggers>
                  <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Back" Property="Background" Value="{DynamicResource SubtleFillColorSecondaryBrush}" /></Trigger>
                  <Trigger Property="IsPressed" Value="True"><Setter TargetName="Back" Property="Background" Value="{DynamicResource SubtleFillColorTertiaryBrush}" /></Trigger>
                  <Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.4" /></Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </Setter.Value></Setter>
          </Style>
          <!-- A small borderless glyph button (a tab's close button). -->
          <Style x:Key="GlyphButton" TargetType="Button">
            <Setter Property="FontFamily" Value="Segoe Fluent Icons, Segoe MDL2 Assets" />
            <Setter Property="Foreground" Value="{DynamicResource TextFillColorSecondaryBrush}" />
            <Setter Property="Background" Value="Transparent" />
            <Setter Property="Focusable" Value="False" />
            <Setter Property="Template"><Setter.Value>
              <ControlTemplate TargetType="Button">
                <Border x:Name="Back" Background="{TemplateBinding Background}" CornerRadius="4">
                  <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" />
                </Border>
                <ControlTemplate.Triggers>
                  <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Back" Property="Background" Value="#22808080" /></Trigger>
                  <Trigger Property="IsPressed" Value="True"><Setter TargetName="Back" Property="Background" Value="#38808080" /></Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </Setter.Value></Setter>
          </Style>
          <!-- A workspace tab in the top bar, as BelsaRel Connect's tabs: rounded, a soft background on hover, the
               accent around and behind the selected one (set by the bar). -->
          <Style x:Key="WorkspaceTab" TargetType="Button">
            <Setter Property="Foreground" Value="{DynamicResource TextFillColorPrimaryBrush}" />
            <Setter Property="Background" Value="Transparent" />
            <Setter Property="BorderBrush" Value="Transparent" />
            <Setter Property="BorderThickness" Value="1" />
            <Setter Property="Height" Value="32" />
            <Setter Property="Padding" Value="10,0,6,0" />
            <Setter Property="FontSize" Value="14" />
            <Setter Property="Template"><Setter.Value>
              <ControlTemplate TargetType="Button">
                <Grid>
                  <Border x:Name="Hover" Background="Transparent" CornerRadius="6" />
                  <Border Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}"
                          CornerRadius="6" Padding="{TemplateBinding Padding}" SnapsToDevicePixels="True">
                    <ContentPresenter VerticalAlignment="Center" />
                  </Border>
                </Grid>
                <ControlTemplate.Triggers>
                  <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Hover" Property="Background" Value="{DynamicResource SubtleFillColorSecondaryBrush}" /></Trigger>
                  <Trigger Property="IsPressed" Value="True"><Setter TargetName="Hover" Property="Background" Value="{DynamicResource SubtleFillColorTertiaryBrush}" /></Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </Setter.Value></Setter>
          </Style>
        </ResourceDictionary>
        """);

    /// <summary>
    /// Apply sets each of these keys to the accent. A key added here takes Deck's accent.
    /// </summary>
    public static readonly string[] FluentAccentFills =
        ["AccentFillColorDefaultBrush", "AccentFillColorSecondaryBrush",
            "AccentFillColorTertiaryBrush", "SystemAccentColorBrush"];
    /// <summary>
    /// Apply sets each of these keys to the accent text colour, which is the lighter steel in dark.
    /// </summary>
    public static readonly string[] FluentAccentTexts =
        ["AccentTextFillColorPrimaryBrush", "AccentTextFillColorSecondaryBrush",
            "AccentTextFillColorTertiaryBrush"];
}
