/*
 * Connects Deck settings to a settings sync service through two interfaces. SyncedDeckSettings
 * exports the terminal theme, default profile, update-check flag and each assistant's permission
 * bypass as JSON. It imports them back after checking their types and values, and writes
 * DeckSettings only through the update delegate and only when something differs. Travels reports
 * whether a change touches the synced DeckSettings fields. SyncState reads and writes the sync
 * switch, folder, id and timestamps directly in Preferences.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using Deck.Foundation;

namespace Deck.Settings;

/// Deck's shared preferences, exported to and imported from settings sync.
internal sealed class SyncedDeckSettings(
    Preferences preferences,
    Func<DeckSettings> read,
    Action<Func<DeckSettings, DeckSettings>> update) : ISyncedSettings
{
    private readonly Preferences _preferences = preferences;
    private readonly Func<DeckSettings> _read = read;
    private readonly Action<Func<DeckSettings, DeckSettings>> _update = update;

    /// <summary>
    /// Reads and updates go through DeckState here; the primary constructor accepts any other read
    /// and update delegates.
    /// </summary>
    public SyncedDeckSettings(Preferences preferences)
        : this(preferences, DeckState.ReadSettings,
              change => DeckState.Update(change))
    { }

    public (IDictionary<string, JsonNode?>, IDictionary<string, JsonNode?>) Export()
    {
        var settings = _read();
        var shared = new Dictionary<string, JsonNode?>
        {
            ["terminal.theme"] = settings.TerminalTheme,
            ["terminal.default_profile"] = settings.DefaultProfile,
            ["updates.check_automatically"] = _preferences.CheckForUpdates
        };
        // An assistant with no stored profile exports true, the same default Import uses when it
        // creates a missing profile.
        foreach (var id in DeckSettings.Assistants)
            shared[$"profiles.{id}.bypass_permissions"] = settings.Profiles.TryGetValue(id, out var profile)
                ? profile.BypassPermissions : true;
        // The second dictionary, for system-specific values, is always empty.
        return (shared, new Dictionary<string, JsonNode?>());
    }

    public void Import(IReadOnlyDictionary<string, JsonElement> shared,
                       IReadOnlyDictionary<string, JsonElement> system)
    {
        if (Bool(shared, "updates.check_automatically") is { } update)
            _preferences.CheckForUpdates = update;

        // A theme or profile that fails validation is dropped as if absent, so it never reaches
        // settings.
        var theme = Text(shared, "terminal.theme") is { } themeText && DeckSettings.IsTheme(themeText)
            ? themeText : null;
        var profile = Text(shared, "terminal.default_profile") is { } profileText && DeckSettings.IsDefaultProfile(profileText)
            ? profileText : null;
        var bypass = DeckSettings.Assistants
            .Select(id => (id, value: Bool(shared, $"profiles.{id}.bypass_permissions")))
            .Where(e => e.value is not null).ToList();
        // If the payload has nothing usable, settings are neither read nor updated.
        if (theme is null && profile is null && bypass.Count == 0) return;

        var current = _read();
        // The update runs only if some incoming value differs from the current one; for example,
        // an imported theme equal to the current theme, with no other entries, writes nothing.
        if ((theme is not null && theme != current.TerminalTheme)
            || (profile is not null && profile != current.DefaultProfile)
            || bypass.Any(e => !current.Profiles.TryGetValue(e.id, out var it)
                || it.BypassPermissions != e.value))
            _update(settings =>
            {
                // Copies the profile map instead of changing the one passed in. A missing
                // assistant gets a new profile with an empty first field and bypass true before
                // the imported value is set, and value is non-null because of the earlier filter.
                var profiles = new Dictionary<string, AssistantSettings>(settings.Profiles);
                foreach (var (id, value) in bypass)
                    profiles[id] = (profiles.GetValueOrDefault(id) ?? new AssistantSettings("", true))
                        with { BypassPermissions = value!.Value };
                // An absent theme or profile keeps the existing value.
                return settings with
                {
                    TerminalTheme = theme ?? settings.TerminalTheme,
                    DefaultProfile = profile ?? settings.DefaultProfile,
                    Profiles = profiles
                };
            });
    }

    /// <summary>
    /// Only JSON true or false count; a string such as "true", or a number, yields null and is
    /// ignored.
    /// </summary>
    private static bool? Bool(IReadOnlyDictionary<string, JsonElement> values, string key) =>
        values.TryGetValue(key, out var element)
        && element.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? element.GetBoolean() : null;

    private static string? Text(IReadOnlyDictionary<string, JsonElement> values, string key) =>
        values.TryGetValue(key, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString() : null;

    /// <summary>
    /// Compares only theme, default profile and each assistant's bypass; a missing profile reads as
    /// null, so going from missing to true counts as a change.
    /// </summary>
    public static bool Travels(DeckSettings before, DeckSettings after) =>
        before.TerminalTheme != after.TerminalTheme
        || before.DefaultProfile != after.DefaultProfile
        || DeckSettings.Assistants.Any(id =>
            before.Profiles.GetValueOrDefault(id)?.BypassPermissions
            != after.Profiles.GetValueOrDefault(id)?.BypassPermissions);
}

/// Deck's settings sync switch, folder, identity and timestamps, kept in
/// Deck's preferences.
internal sealed class SyncState(Preferences preferences) : ISettingsSyncState
{
    /// <summary>
    /// Each property reads and writes Preferences directly and holds no copy of its own.
    /// </summary>
    private readonly Preferences _preferences = preferences;
    public bool Enabled { get => _preferences.SettingsSyncEnabled; set => _preferences.SettingsSyncEnabled = value; }
    public string Folder { get => _preferences.SettingsSyncFolder; set => _preferences.SettingsSyncFolder = value; }
    public string SyncId { get => _preferences.SettingsSyncId; set => _preferences.SettingsSyncId = value; }
    public DateTimeOffset? LastModified { get => _preferences.SettingsSyncLastModified; set => _preferences.SettingsSyncLastModified = value; }
    public DateTimeOffset? LastSynced { get => _preferences.SettingsSyncLastSynced; set => _preferences.SettingsSyncLastSynced = value; }
}
