using System.Windows.Media;

namespace Deck.Foundation;

/// <summary>
/// The settings panel's own colours, by resource key, in a light and a dark build. The accent keys
/// (SetAccent, SetOnAccent, SetSelected) are not here: DeckLook.ApplyPanelAccent sets them.
/// </summary>
public static class SettingsPalette
{
    private static readonly Dictionary<string, (Color Light, Color Dark)> Colours = new()
    {
        // The sidebar.
        ["SetSide"] = (Color.FromRgb(0xEE, 0xF1, 0xF4), Color.FromRgb(0x17, 0x1B, 0x20)),
        // Behind the pages.
        ["SetPage"] = (Color.FromRgb(0xF9, 0xFA, 0xFB), Color.FromRgb(0x1E, 0x22, 0x27)),
        // A card's fill.
        ["SetCard"] = (Colors.White, Color.FromRgb(0x26, 0x2B, 0x31)),
        // Card borders and the sidebar's edge.
        ["SetLine"] = (Color.FromRgb(0xE1, 0xE5, 0xEA), Color.FromRgb(0x33, 0x3A, 0x42)),
        ["SetText"] = (Color.FromRgb(0x1A, 0x1F, 0x24), Color.FromRgb(0xEE, 0xF1, 0xF4)),
        // Descriptions, notes and a switch that is off.
        ["SetSubtle"] = (Color.FromRgb(0x5C, 0x66, 0x70), Color.FromRgb(0xA3, 0xAD, 0xB7)),
        // A section under the mouse.
        ["SetHover"] = (Color.FromRgb(0xE2, 0xE7, 0xEC), Color.FromRgb(0x22, 0x28, 0x2F)),
    };

    /// <summary>
    /// The keys this palette has a colour for.
    /// </summary>
    public static IEnumerable<string> Keys => Colours.Keys;

    /// <summary>
    /// The colour of a key for the dark or the light theme. An unknown key throws
    /// KeyNotFoundException.
    /// </summary>
    public static Color ColourOf(string key, bool dark) => dark ? Colours[key].Dark : Colours[key].Light;
}
