namespace Deck.Settings;

/// <summary>
/// The settings window's sections, in the order its list shows them. The first is the one it opens
/// on when no section is asked for.
/// </summary>
public enum SettingsSection
{
    General,
    Console,
    Claude,
    ChatGpt,
    Privacy,
    About,
}
