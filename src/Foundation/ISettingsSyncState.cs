namespace Deck.Foundation;

/// <summary>
/// What settings sync remembers between runs, read and written by the engine.
/// </summary>
public interface ISettingsSyncState
{
    bool Enabled { get; set; }

    /// <summary>
    /// The synced folder; null before one was chosen.
    /// </summary>
    string? Folder { get; set; }

    /// <summary>
    /// This computer's id in the files it writes; made on first use.
    /// </summary>
    string? SyncId { get; set; }

    /// <summary>
    /// The stamp of the file last applied or written; null makes the next read apply the file.
    /// </summary>
    DateTimeOffset? LastModified { get; set; }

    /// <summary>
    /// When the folder was last checked or written.
    /// </summary>
    DateTimeOffset? LastSynced { get; set; }
}
