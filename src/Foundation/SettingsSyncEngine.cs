namespace Deck.Foundation;

using System.IO;

using System.Text;
using System.Threading;

/// The per-file engine behind folder sync: decides who wins and rides out the
/// vanished folder. The file format and the remembered settings belong to
/// others.
public sealed class SettingsSyncEngine : IDisposable
{
    /// <summary>
    /// Debounce for local changes: a write happens 2 seconds after the last one.
    /// </summary>
    public static readonly TimeSpan Quiet = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Polling catches changes the watcher misses.
    /// </summary>
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(5);

    private readonly string _appId;
    private readonly string _version;
    private readonly ISyncedSettings _settings;
    private readonly ISettingsSyncState _state;
    private readonly TimeProvider _time;
    private readonly SynchronizationContext? _context;

    private FileSystemWatcher? _watcher;
    private ITimer? _writeSoon, _readSoon, _every;
    private bool _applying;

    public SettingsSyncStatus Status { get; private set; }
    public event Action? StatusChanged;

    public SettingsSyncEngine(string appId, string version,
                              ISyncedSettings settings, ISettingsSyncState state,
                              TimeProvider? time = null)
    {
        _appId = appId;
        _version = version;
        _settings = settings;
        _state = state;
        _time = time ?? TimeProvider.System;
        // Timer callbacks come from the thread pool and are posted back here. Without a context
        // they run on the timer's thread.
        _context = SynchronizationContext.Current;

        Status = state.Enabled ? SettingsSyncStatus.WaitingForFolder : SettingsSyncStatus.Off;
    }

    // -- Setup --

    public string? FilePath =>
        string.IsNullOrEmpty(_state.Folder) ? null : SettingsFile.PathFor(_state.Folder, _appId);

    public bool FolderHasSettings(string folder) => File.Exists(SettingsFile.PathFor(folder, _appId));

    public void Start()
    {
        // ??= keeps repeated Start calls from stacking pollers.
        _every ??= _time.CreateTimer(_ => Post(() => Read()), null, Every, Every);
        Watch();
        Read();
    }

    public void Enable(string folder, bool useFolderSettings)
    {
        _state.Folder = folder;
        _state.Enabled = true;
        // An existing id is kept across disable and enable.
        _state.SyncId ??= Guid.NewGuid().ToString("D");
        // Cleared so the next Read applies the folder's file whatever its stamp.
        _state.LastModified = null;
        Watch();

        if (useFolderSettings && FolderHasSettings(folder))
        {
            Read();
        }
        else
        {
            Write();
        }
    }

    public void Disable()
    {
        _state.Enabled = false;
        _writeSoon?.Dispose();
        _writeSoon = null;
        Unwatch();
        SetStatus(SettingsSyncStatus.Off);
    }

    /// Called whenever the app saves its settings. Writes shortly after the
    /// last change, so one slider drag is one write.
    public void LocalChanged()
    {
        // Import saves settings too. Skipping here keeps an import from echoing back as a write.
        if (_applying || !_state.Enabled)
        {
            return;
        }

        _writeSoon?.Dispose();
        _writeSoon = _time.CreateTimer(_ => Post(() => Write()), null, Quiet, Timeout.InfiniteTimeSpan);
    }

    /// Called when the app goes away, so a change made a moment ago is not lost.
    public void Flush()
    {
        // Writes only when a debounced write is still pending.
        if (_writeSoon is not null)
        {
            Write();
        }
    }

    /// Pulls first, then pushes when nothing was pulled.
    public void SyncNow()
    {
        if (!_state.Enabled)
        {
            return;
        }

        if (!Read())
        {
            Write();
        }
    }

    // -- Pull --

    /// Reads the folder. Returns true when the settings were applied.
    public bool Read()
    {
        if (!_state.Enabled || string.IsNullOrEmpty(_state.Folder))
        {
            return false;
        }

        var folder = _state.Folder;
        if (!Directory.Exists(folder))
        {
            SetStatus(SettingsSyncStatus.WaitingForFolder);
            return false;
        }

        var path = SettingsFile.PathFor(folder, _appId);
        if (!File.Exists(path))
        {
            // A missing file is seeded from the local settings, which counts as nothing pulled.
            Write();
            return false;
        }

        var file = Load(path);
        if (file is null)
        {
            // Write checks this as well, so an unreadable file is never overwritten.
            SetStatus(SettingsSyncStatus.CannotRead);
            return false;
        }

        bool applied = false;
        // Strictly newer only. An equal stamp is this device's own write or one already applied.
        if (_state.LastModified is not { } seen || file.Modified > seen)
        {
            _applying = true;
            try
            {
                _settings.Import(file.Shared, file.OwnSystem);
            }
            finally
            {
                _applying = false;
            }

            _state.LastModified = file.Modified;
            applied = true;
        }

        // Set even when nothing was applied, because the check itself succeeded.
        _state.LastSynced = _time.GetUtcNow();
        SetStatus(SettingsSyncStatus.Synced);
        return applied;
    }

    // -- Push --

    public void Write()
    {
        // Cancels the pending debounce, so Flush and the timer do not both write.
        _writeSoon?.Dispose();
        _writeSoon = null;

        if (!_state.Enabled || string.IsNullOrEmpty(_state.Folder))
        {
            return;
        }

        var folder = _state.Folder;
        if (!Directory.Exists(folder))
        {
            SetStatus(SettingsSyncStatus.WaitingForFolder);
            return;
        }

        var path = SettingsFile.PathFor(folder, _appId);

        // Keep what another app wrote to the same file, even what this version
        // does not know about.
        System.Text.Json.Nodes.JsonObject? root = null;
        DateTimeOffset? seen = null;

        if (File.Exists(path))
        {
            var file = Load(path);
            if (file is null)
            {
                SetStatus(SettingsSyncStatus.CannotRead);
                return;
            }

            root = file.Root;
            seen = file.Modified;
        }

        // Always newer than what was read and what was last written, so other
        // devices see the change no matter how fast the clock on this one runs.
        var modified = SettingsFile.Whole(_time.GetUtcNow());
        // Example: now is 5 s, the file says 7 s, and the last write was 6 s. The new stamp is 8
        // s.
        foreach (var recent in new[] { seen, _state.LastModified })
        {
            if (recent is { } previous && modified <= previous)
            {
                modified = previous.AddSeconds(1);
            }
        }

        var (shared, ownSystem) = _settings.Export();
        // A write can happen before Enable on a state loaded without an id.
        _state.SyncId ??= Guid.NewGuid().ToString("D");
        var text = SettingsFile.Write(root, _appId, _version, _state.SyncId, modified, shared, ownSystem);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // Written beside it first, then swapped in -- another device never
            // reads half a file. Two Decks saving at once: the later one wins.
            var temp = Path.Combine(Path.GetDirectoryName(path)!, $".{_appId}.{Guid.NewGuid():N}.tmp");
            // UTF-8 without a byte-order mark.
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            // Replaces the file in one step, so readers see either the old file or the new one.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The folder went away between the check and the write.
            SetStatus(SettingsSyncStatus.WaitingForFolder);
            return;
        }

        // Only advanced after the file is in place. A failed write leaves the stamp as it was.
        _state.LastModified = modified;
        _state.LastSynced = _time.GetUtcNow();
        SetStatus(SettingsSyncStatus.Synced);
    }

    // -- Implementation --

    /// A file another app may be writing at the same moment. Retried briefly,
    /// then left until the next change. A file that genuinely cannot be read
    /// is left alone afterwards -- overwriting something this version could not
    /// read would throw away anything a newer version put there.
    private static SettingsFile? Load(string path)
    {
        // Three tries with 100 ms between them, for a file held open by a writer.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // Sharing ReadWrite and Delete keeps this read from blocking a writer or the
                // rename over the file.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                  FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                return SettingsFile.Parse(reader.ReadToEnd(), Path.GetFileNameWithoutExtension(path));
            }
            catch (IOException)
            {
                Thread.Sleep(100);
            }
            catch (UnauthorizedAccessException)
            {
                // A permission failure will not clear up by retrying.
                return null;
            }
        }

        return null;
    }

    private void Watch()
    {
        // Re-enabling on another folder leaves only one watcher.
        Unwatch();

        if (!_state.Enabled || string.IsNullOrEmpty(_state.Folder) || !Directory.Exists(_state.Folder))
        {
            return;
        }

        try
        {
            var folder = Path.Combine(_state.Folder, "BelsaRel Settings");
            Directory.CreateDirectory(folder);

            _watcher = new FileSystemWatcher(folder, _appId + ".json")
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };

            void Changed(object _, FileSystemEventArgs e) { if (IsOurs(e.FullPath)) ReadSoon(); }
            _watcher.Changed += Changed;
            _watcher.Created += Changed;
            // The atomic replace in Write arrives as a rename onto the file, and Renamed has its
            // own handler type.
            _watcher.Renamed += (_, e) => { if (IsOurs(e.FullPath)) ReadSoon(); };
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // The folder vanished under us.
        }
    }

    /// <summary>
    /// Compared as full paths and case-insensitively, so different spellings of one path match.
    /// </summary>
    private bool IsOurs(string path) =>
        _state.Folder is not null &&
        string.Equals(Path.GetFullPath(path), Path.GetFullPath(SettingsFile.PathFor(_state.Folder, _appId)),
                      StringComparison.OrdinalIgnoreCase);

    /// One change raises several events; the file is read once they settle.
    private void ReadSoon()
    {
        _readSoon?.Dispose();
        // Each event restarts the 500 ms wait.
        _readSoon = _time.CreateTimer(_ => Post(() => Read()), null, TimeSpan.FromMilliseconds(500), Timeout.InfiniteTimeSpan);
    }

    private void Unwatch()
    {
        _watcher?.Dispose();
        _watcher = null;
    }

    private void Post(Action action)
    {
        if (_context is null)
        {
            action();
            return;
        }

        _context.Post(_ => action(), null);
    }

    private void SetStatus(SettingsSyncStatus status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    public void Dispose()
    {
        Unwatch();
        _writeSoon?.Dispose();
        _readSoon?.Dispose();
        _every?.Dispose();
    }
}
