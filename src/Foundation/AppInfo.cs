using System;
using System.IO;
using System.Reflection;

namespace Deck.Foundation;

/// <summary>
/// The app's own details, for its splash and about text and its files - its assembly version and
/// copyright, and where its local data lives.
/// </summary>
public static class AppInfo
{
    private static readonly Assembly App = Assembly.GetEntryAssembly()
        ?? Assembly.GetExecutingAssembly();

    /// <summary>
    /// The app's version, as its assembly's informational version without the build metadata.
    /// </summary>
    public static string Version { get; } = App.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
        .InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>
    /// The app's name, as it's always called.
    /// </summary>
    public const string Name = "BelsaRel Deck";

    /// <summary>
    /// The app's identifier - its name.
    /// </summary>
    public const string Id = Name;

    /// <summary>
    /// Deck's own window.
    /// </summary>
    public const string WindowName = "Deck";

    /// <summary>
    /// The app's copyright, as this build carries it - for its splash and about text.
    /// </summary>
    public static string Copyright { get; } = App.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
        ?? string.Empty;

    /// <summary>
    /// A throwaway test folder when the diag driver sets one; otherwise none.
    /// </summary>
    public static string? TestData { get; } = Environment.GetEnvironmentVariable("AEDECK_TEST_DATA");

    /// <summary>
    /// The look a test asks Deck to show instead of following Windows - dark or light; otherwise none.
    /// </summary>
    public static bool? TestDark { get; } = Environment.GetEnvironmentVariable("AEDECK_TEST_DARK") switch
    {
        "0" => false,
        var value when value is not null => true,
        _ => null,
    };

    /// <summary>
    /// The folder for the app's data that stays on this PC.
    /// </summary>
    public static string LocalDataFolder
    {
        get
        {
            // TestData is fixed when the type initialises. A test folder "C:\t" gives
            // "C:\t\Local".
            var test = TestData;
            return test is not null
                ? Path.Combine(test, "Local")
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
    }

    /// <summary>
    /// The folder for the app's files that roam with the profile.
    /// </summary>
    public static string RoamingDataFolder
    {
        get
        {
            // SettingsFolder's default is taken from this during type initialisation, so TestData
            // has to be declared above it. With a test folder "C:\t" it becomes
            // "C:\t\Roaming\BelsaRel Deck".
            var test = TestData;
            return test is not null
                ? Path.Combine(test, "Roaming")
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }
    }

    /// <summary>
    /// The folder the settings are saved to.
    /// </summary>
    public static string SettingsFolder { get; internal set; }
        = Path.Combine(RoamingDataFolder, Name);

    /// <summary>
    /// The settings file an earlier install kept, if any.
    /// </summary>
    public static string? LegacySettingsFile { get; internal set; }
}
