using System.Runtime.InteropServices;

namespace Deck;

/// <summary>Sets window frame attributes that match the selected Deck theme.</summary>
internal static class NativeFrame
{
    private const int UseImmersiveDarkMode = 20;
    private const int CornerPreference = 33;
    private const int CaptionColor = 35;
    private const int SystemBackdropType = 38;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// High contrast always gets a light frame.
    /// </summary>
    internal static void Apply(nint window, bool dark, bool highContrast = false)
    {
        if (window == IntPtr.Zero)
            return;
        int immersiveDark = dark && !highContrast ? 1 : 0;
        // A negative HRESULT means the attribute was rejected, so the value is retried with
        // attribute 19.
        if (Set(window, UseImmersiveDarkMode, immersiveDark) < 0)
            Set(window, 19, immersiveDark);

        // Windows 11 only: rounded corners and a caption that follows the theme.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            Set(window, CornerPreference, 2);
            Set(window, CaptionColor, -1);
        }

        // Windows 11 22H2 and later: system backdrop.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621))
            Set(window, SystemBackdropType, highContrast ? 1 : 2);
    }

    /// <summary>
    /// The size is 4 because every value here is a 32-bit int.
    /// </summary>
    private static int Set(nint window, int attribute, int value) =>
        DwmSetWindowAttribute(window, attribute, ref value, 4);
}
