using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Deck.Foundation;

/// <summary>
/// Deck's own preferences, kept across restarts in a file beside settings.json. Each change is
/// saved at once and announced, so the settings window can bind to them by name.
/// </summary>
public sealed class Preferences : INotifyPropertyChanged
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// The one instance the app uses, loaded on first use.
    /// </summary>
    public static Preferences Shared { get; } = Load();

    private static string FilePath => Path.Combine(AppInfo.SettingsFolder, "preferences.json");

    // Off while the file is read, so loading neither saves nor announces.
    private bool _live;

    private string? _language;
    private bool _countInstallation = true;
    private string _installId = "";
    private string _lastInstallCount = "";
    private bool _checkForUpdates = true;
    private StoredUpdate? _availableUpdate;
    private DateTimeOffset? _lastUpdateCheck;
    private string? _announcedUpdate;
    private UpdateAlert? _criticalUpdateAlert;
    private bool _settingsSyncEnabled;
    private string? _settingsSyncFolder;
    private string? _settingsSyncId;
    private DateTimeOffset? _settingsSyncLastModified;
    private DateTimeOffset? _settingsSyncLastSynced;

    [JsonConstructor]
    private Preferences() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The display language's code; null follows Windows.
    /// </summary>
    public string? Language { get => _language; set => Set(ref _language, value); }

    /// <summary>
    /// Whether the installation is counted once a day. On unless opted out on the privacy page.
    /// </summary>
    public bool CountInstallation { get => _countInstallation; set => Set(ref _countInstallation, value); }

    /// <summary>
    /// The random installation id, empty until one is made.
    /// </summary>
    public string InstallId { get => _installId; set => Set(ref _installId, value); }

    /// <summary>
    /// The last day (yyyy-MM-dd, UTC) the installation was counted, empty before the first time.
    /// </summary>
    public string LastInstallCount { get => _lastInstallCount; set => Set(ref _lastInstallCount, value); }

    public bool CheckForUpdates { get => _checkForUpdates; set => Set(ref _checkForUpdates, value); }

    /// <summary>
    /// The newest release the server offered, or null.
    /// </summary>
    public StoredUpdate? AvailableUpdate { get => _availableUpdate; set => Set(ref _availableUpdate, value); }

    /// <summary>
    /// When the update server last answered.
    /// </summary>
    public DateTimeOffset? LastUpdateCheck { get => _lastUpdateCheck; set => Set(ref _lastUpdateCheck, value); }

    /// <summary>
    /// The version last announced, so it is announced only once.
    /// </summary>
    public string? AnnouncedUpdate { get => _announcedUpdate; set => Set(ref _announcedUpdate, value); }

    /// <summary>
    /// The critical release last shown and when, which spaces its reminders.
    /// </summary>
    public UpdateAlert? CriticalUpdateAlert { get => _criticalUpdateAlert; set => Set(ref _criticalUpdateAlert, value); }

    public bool SettingsSyncEnabled { get => _settingsSyncEnabled; set => Set(ref _settingsSyncEnabled, value); }
    public string? SettingsSyncFolder { get => _settingsSyncFolder; set => Set(ref _settingsSyncFolder, value); }
    public string? SettingsSyncId { get => _settingsSyncId; set => Set(ref _settingsSyncId, value); }
    public DateTimeOffset? SettingsSyncLastModified { get => _settingsSyncLastModified; set => Set(ref _settingsSyncLastModified, value); }
    public DateTimeOffset? SettingsSyncLastSynced { get => _settingsSyncLastSynced; set => Set(ref _settingsSyncLastSynced, value); }

    /// <summary>
    /// The day of the last count as the file holds it now. Another running copy may have written
    /// it since <see cref="Shared"/> was loaded.
    /// </summary>
    public static string? StoredLastInstallCount() => Read()?.LastInstallCount;

    /// <summary>
    /// The preferences in the file; the defaults when there is none or it can't be read.
    /// </summary>
    internal static Preferences Load()
    {
        var preferences = Read() ?? new Preferences();
        preferences._live = true;
        return preferences;
    }

    private static Preferences? Read()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath), Json)
                : null;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        if (!_live)
        {
            return;
        }

        DeckState.AtomicWrite(FilePath, JsonSerializer.Serialize(this, Json));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// A release the update server offered, field by field, so the installer can be rebuilt from it.
/// A length of 0 means there is no installer.
/// </summary>
public sealed record StoredUpdate(
    string Version, string Download, string Notes,
    string? File, long Length, string? Sha256, string? Signature, bool Critical);

/// <summary>
/// A critical release and when it was last shown.
/// </summary>
public sealed record UpdateAlert(string Version, DateTimeOffset Date);
