/*
 * Keeps the app's settings and its per-workspace layouts as JSON files. DeckSettings is the
 * settings record, and Normalize gives it exactly one entry per assistant profile and a known
 * theme. DeckState reads and writes settings.json under a named cross-process mutex, writes
 * through AtomicWrite, and raises SettingsWritten after each change. Each DeckState instance owns
 * one workspace layout file and holds an exclusive stream on its ".lock" file for as long as it
 * lives. Layout changes are kept in memory by SetLayout and reach disk only when Flush is called.
 */
using Deck.Foundation;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Deck;

/// <summary>
/// An empty Directory means the profile falls back to DeckSettings.DefaultDirectory (see
/// FolderFor).
/// </summary>
internal sealed record AssistantSettings(string Directory = "", bool BypassPermissions = true);

internal sealed record DeckSettings
{
    /// <summary>
    /// Normalize rebuilds Profiles with exactly these four keys, in this order.
    /// </summary>
    internal static readonly string[] Assistants = ["claude-new", "claude-resume", "chatgpt-new", "chatgpt-resume"];
    internal const string DefaultTheme = "default";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads. MaxDepth matches the
    /// limit used when layouts are parsed.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        MaxDepth = 256,
    };

    public string DefaultProfile { get; init; } = "powershell";
    public string DefaultDirectory { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    internal static bool IsTheme(string? value) =>
        value is DefaultTheme or "deck" or "forest" or "ember" or "violet" or "graphite";
    public string TerminalTheme { get; init; } = DefaultTheme;
    public Dictionary<string, AssistantSettings> Profiles { get; init; } = Assistants.ToDictionary(id => id, _ => new AssistantSettings());
    /// <summary>
    /// Unknown profiles such as "cmd", and assistants with an empty Directory, both get
    /// DefaultDirectory.
    /// </summary>
    public string FolderFor(string profile) =>
        Profiles.TryGetValue(profile, out AssistantSettings? settings) && settings.Directory.Length > 0
            ? settings.Directory : DefaultDirectory;

    /// <summary>
    /// Expands environment variables, requires an existing fully qualified folder, and otherwise
    /// throws ArgumentException. For example, "%USERPROFILE%\Work\ " becomes the full path without
    /// a trailing separator.
    /// </summary>
    internal static string CheckedFolder(string value)
    {
        string path = Environment.ExpandEnvironmentVariables(value.Trim());
        if (!Path.IsPathFullyQualified(path) || !Directory.Exists(path))
            throw new ArgumentException(string.Format(Resources.Strings.Settings_FolderMissing, value));
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    internal static bool IsDefaultProfile(string profile) =>
        profile is "cmd" or "powershell" || Assistants.Contains(profile);

    /// <summary>
    /// Throws ArgumentException for an unsupported default console or a blank default folder. It
    /// does not check that the folder exists. Unknown profile keys are dropped, missing or null
    /// entries get defaults, whitespace-only directories become "", and an unknown theme becomes
    /// "default".
    /// </summary>
    internal static DeckSettings Normalize(DeckSettings settings)
    {
        if (!IsDefaultProfile(settings.DefaultProfile))
            throw new ArgumentException("Choose a supported default console.");
        if (string.IsNullOrWhiteSpace(settings.DefaultDirectory))
            throw new ArgumentException("Choose a default startup folder.");
        Dictionary<string, AssistantSettings> profiles = [];
        foreach (string id in Assistants)
        {
            AssistantSettings settingsFor = settings.Profiles?.GetValueOrDefault(id) ?? new();
            profiles[id] = settingsFor with
            {
                Directory = string.IsNullOrWhiteSpace(settingsFor.Directory) ? "" : settingsFor.Directory,
            };
        }
        return new DeckSettings
        {
            DefaultProfile = settings.DefaultProfile,
            DefaultDirectory = settings.DefaultDirectory,
            TerminalTheme = IsTheme(settings.TerminalTheme) ? settings.TerminalTheme : DefaultTheme,
            Profiles = profiles,
        };
    }
}

internal sealed partial class DeckState : IDisposable
{
    private static readonly string Root = Path.Combine(AppInfo.LocalDataFolder, "Deck");
    private static readonly string Workspaces = Path.Combine(Root, "Workspaces");
    internal static string SettingsFile => Path.Combine(AppInfo.SettingsFolder, "settings.json");
    /// <summary>
    /// Exclusive write stream on the workspace's .lock file. While it is open, other opens with
    /// FileShare.None fail, which marks the workspace as in use.
    /// </summary>
    private readonly FileStream lease;
    private readonly string layoutPath;
    /// <summary>
    /// Serialized layout waiting for Flush; null when nothing is waiting.
    /// </summary>
    private string? pendingLayout;

    internal JsonObject? Layout { get; private set; }

    private DeckState(string id)
    {
        layoutPath = Path.Combine(Workspaces, id + ".json");
        // The lease is taken before the try block, so a lock held elsewhere makes construction
        // throw before any layout is read.
        lease = new(Path.ChangeExtension(layoutPath, ".lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        try
        {
            if (File.Exists(layoutPath))
            {
                JsonDocumentOptions options = new() { MaxDepth = 256 };
                Layout = JsonNode.Parse(File.ReadAllText(layoutPath), documentOptions: options) as JsonObject;
                // A non-object root becomes null through "as", so it fails this check as well.
                // Only version 1 with a "workspaces" array is accepted.
                if (Layout?["version"]?.GetValue<int>() != 1 || Layout["workspaces"] is not JsonArray)
                    throw new JsonException("Unrecognized workspace layout.");
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            // An unreadable layout is copied to a uniquely named ".invalid" file beside it, and
            // the instance starts with no layout. A later Flush then replaces the original.
            try { File.Copy(layoutPath, layoutPath + "." + Guid.NewGuid().ToString("N") + ".invalid"); }
            catch
            {
                // The catch below does not see an exception thrown here.
                lease.Dispose();
                throw;
            }
            Layout = null;
        }
        catch
        {
            // Releases the lease on any other failure, so the lock file is not left held by an
            // object the caller never receives.
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The allocation mutex keeps two launches from probing and claiming the same layouts at once.
    /// If any lock file is held (sharing violation 32 or lock violation 33 in the low 16 bits of
    /// HResult), this launch claims none of the existing layouts. Otherwise it opens every layout
    /// whose name is a 32-digit "N" GUID, oldest first. It always returns at least one state.
    /// </summary>
    internal static List<DeckState> OpenForLaunch()
    {
        Directory.CreateDirectory(Workspaces);
        using Mutex allocation = new(false, "Local\\Deck-WorkspaceAllocation-v1");
        try { allocation.WaitOne(); }
        catch (AbandonedMutexException) { }
        List<DeckState> states = [];
        try
        {
            bool busy = false;
            foreach (string lockFile in Directory.GetFiles(Workspaces, "*.lock"))
            {
                try { using FileStream probe = File.Open(lockFile, FileMode.Open, FileAccess.Write, FileShare.None); }
                catch (IOException error) when ((error.HResult & 0xFFFF) is 32 or 33)
                {
                    busy = true;
                    break;
                }
            }
            if (!busy)
            {
                foreach (string file in Directory.GetFiles(Workspaces, "*.json").OrderBy(File.GetCreationTimeUtc))
                {
                    string id = Path.GetFileNameWithoutExtension(file);
                    if (Guid.TryParseExact(id, "N", out _)) states.Add(new DeckState(id));
                }
            }
            if (states.Count == 0) states.Add(new DeckState(Guid.NewGuid().ToString("N")));
            return states;
        }
        catch
        {
            // States opened before the failure are disposed so their lock files are released.
            foreach (DeckState state in states) state.Dispose();
            throw;
        }
        finally { allocation.ReleaseMutex(); }
    }

    /// <summary>
    /// Raised with the settings before and after a write, once the settings mutex has been
    /// released.
    /// </summary>
    internal static event Action<DeckSettings?, DeckSettings>? SettingsWritten;

    // An existing settings.json is never overwritten.
    internal static bool MigrateSettings() => WithSettingsLock(() =>
    {
        string legacy = AppInfo.LegacySettingsFile;
        // Returns false, without touching either file, when settings.json already exists or there
        // is no legacy file.
        if (File.Exists(SettingsFile) || !File.Exists(legacy)) return false;
        try
        {
            DeckSettings settings = DeckSettings.Normalize(
                JsonSerializer.Deserialize<DeckSettings>(File.ReadAllText(legacy), DeckSettings.Json) ??
                    throw new JsonException("Settings are empty."));
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            AtomicWrite(SettingsFile, JsonSerializer.Serialize(settings, DeckSettings.Json));
            return true;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or IOException
            or UnauthorizedAccessException or NotSupportedException)
        {
            // The legacy file stays in place.
            return false;
        }
    });

    /// <summary>
    /// Read, change and write happen under one mutex, so a concurrent update cannot be lost. The
    /// change sees the current file contents, and its result is normalized before writing. If the
    /// change throws, nothing is written and no event is raised.
    /// </summary>
    internal static DeckSettings Update(Func<DeckSettings, DeckSettings> change)
    {
        DeckSettings? before = null;
        DeckSettings settings = WithSettingsLock(() =>
        {
            before = ReadSettingsFile();
            DeckSettings updated = DeckSettings.Normalize(change(before));
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            AtomicWrite(SettingsFile, JsonSerializer.Serialize(updated, DeckSettings.Json));
            return updated;
        });
        SettingsWritten?.Invoke(before, settings);
        return settings;
    }

    internal static DeckSettings ReadSettings() => WithSettingsLock(ReadSettingsFile);

    private static DeckSettings ReadSettingsFile()
    {
        // A missing file gives defaults without creating it.
        if (!File.Exists(SettingsFile)) return new DeckSettings();
        using FileStream stream = new(SettingsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return DeckSettings.Normalize(JsonSerializer.Deserialize<DeckSettings>(stream, DeckSettings.Json)
            ?? throw new JsonException("Settings are empty."));
    }

    /// <summary>
    /// Folder values are checked against the disk before the mutex is taken. An empty "directory"
    /// becomes "", which means use the default folder. An empty "defaultDirectory" fails in
    /// CheckedFolder.
    /// </summary>
    internal static DeckSettings SaveSetting(string field, string? profile, JsonElement value)
    {
        string? text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        if (text is not null && field is "directory" or "defaultDirectory")
            text = field == "directory" && string.IsNullOrWhiteSpace(text) ? "" : DeckSettings.CheckedFolder(text);
        DeckSettings? before = null;
        DeckSettings settings = WithSettingsLock(() =>
        {
            before = ReadSettingsFile();
            // The file is read a second time because the profile branch changes current.Profiles
            // in place. A separate read keeps the dictionary in "before" unchanged.
            DeckSettings current = ReadSettingsFile();
            // Without a profile, only top-level fields apply; with one, only "directory" and
            // "bypassPermissions" do. Any other field, or a value of the wrong JSON type, throws
            // ArgumentException before anything is written.
            if (profile is null)
                current = field switch
                {
                    "defaultProfile" when text is not null && DeckSettings.IsDefaultProfile(text) => current with { DefaultProfile = text },
                    "defaultDirectory" when text is not null => current with { DefaultDirectory = text },
                    "terminalTheme" when text is not null && DeckSettings.IsTheme(text) => current with { TerminalTheme = text },
                    _ => throw new ArgumentException("Choose a supported setting and value.")
                };
            else if (current.Profiles.TryGetValue(profile, out AssistantSettings? profileSettings))
                current.Profiles[profile] = field switch
                {
                    "directory" when text is not null => profileSettings with { Directory = text },
                    "bypassPermissions" when value.ValueKind is JsonValueKind.True or JsonValueKind.False =>
                        profileSettings with { BypassPermissions = value.GetBoolean() },
                    _ => throw new ArgumentException("Choose a supported profile setting and value.")
                };
            else
                throw new ArgumentException("Choose a supported assistant profile.");
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            AtomicWrite(SettingsFile, JsonSerializer.Serialize(current, DeckSettings.Json));
            return current;
        });
        SettingsWritten?.Invoke(before, settings);
        return settings;
    }

    /// <summary>
    /// A mutex must be released by the thread that acquired it, so the action has to run
    /// synchronously.
    /// </summary>
    private static T WithSettingsLock<T>(Func<T> action)
    {
        using Mutex settings = new(false, "Local\\Deck-Settings-v1");
        try { settings.WaitOne(); }
        catch (AbandonedMutexException) { }
        try { return action(); }
        finally { settings.ReleaseMutex(); }
    }

    /// <summary>
    /// Applies the same version and "workspaces" check as the constructor. The text is serialized
    /// now, so changes made to the object afterwards do not reach disk.
    /// </summary>
    internal void SetLayout(JsonObject layout)
    {
        if (layout["version"]?.GetValue<int>() != 1 || layout["workspaces"] is not JsonArray)
            throw new ArgumentException("The workspace layout could not be saved.");
        Layout = layout; pendingLayout = layout.ToJsonString(DeckSettings.Json);
    }
    /// <summary>
    /// If AtomicWrite throws, pendingLayout is kept, so a later Flush tries again.
    /// </summary>
    internal void Flush() { if (pendingLayout is not null) { AtomicWrite(layoutPath, pendingLayout); pendingLayout = null; } }
    /// <summary>
    /// Dispose does not flush, so Flush must be called first or a pending layout is lost.
    /// </summary>
    public void Dispose() => lease.Dispose();
    /// <summary>
    /// Written beside the file first, then swapped in one step, so a reader sees the old text or
    /// the new one, never half a file.
    /// </summary>
    internal static void AtomicWrite(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits in the same folder with a unique name, so the move is a rename
        // within one volume.
        var temp = Path.Combine(Path.GetDirectoryName(path)!, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        // UTF-8 without a byte-order mark.
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }
}
