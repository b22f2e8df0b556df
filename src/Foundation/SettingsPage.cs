using System.Windows;

namespace Deck.Foundation;

/// <summary>
/// One section of the settings panel: its id (what <see cref="SettingsPanel.Select"/> takes), the
/// title and glyph its list entry shows, and what builds its page, run each time it is shown.
/// </summary>
public sealed record SettingsPage(string Id, string Title, string Glyph, Func<FrameworkElement> Build);
