namespace Deck.Foundation;

/// <summary>
/// Where settings sync stands, for the settings page.
/// </summary>
public enum SettingsSyncStatus
{
    Off,
    /// <summary>The folder is missing, as when a drive is not connected yet.</summary>
    WaitingForFolder,
    /// <summary>The file is there but unreadable; it is left alone.</summary>
    CannotRead,
    Synced,
}
