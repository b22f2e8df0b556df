using System.Reflection;
using System.Windows;

namespace Deck.Foundation;

/// <summary>
/// Keeps WPF's menus dropping in the standard direction: when Windows sets pop-up menus to be
/// right-aligned to their menu item, WPF opens them leftward. This clears the flag WPF caches for that
/// setting, through reflection, now and whenever the system parameters change.
/// </summary>
internal static class MenuPlacement
{
    /// <summary>
    /// Whether the WPF field that caches the setting was found.
    /// </summary>
    public static bool Supported => Field is not null;

    /// <summary>
    /// Forces the standard placement, now and after every system parameter change; idempotent. Call once,
    /// at the start of the app.
    /// </summary>
    public static void UseStandardAlignment()
    {
        // Apply runs on every call, hooked or not, so a repeat call clears the flag again.
        Apply();
        if (_hooked)
        {
            return;
        }

        _hooked = true;

        // A system parameter change can bring the setting back, so the flag is cleared after each
        // one.
        SystemParameters.StaticPropertyChanged += (_, _) => Apply();
    }

    private static void Apply()
    {
        // Nothing is written when the field is missing or the setting is already off.
        if (Field is not null && SystemParameters.MenuDropAlignment)
        {
            Field.SetValue(null, false);
        }
    }

    private static bool _hooked;

    /// <summary>
    /// Looked up by name. When it isn't found, Supported is false and Apply does nothing.
    /// </summary>
    private static readonly FieldInfo Field = typeof(SystemParameters).GetField(
        "_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
}
