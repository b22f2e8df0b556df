using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Deck.Foundation;
using Microsoft.Win32;

namespace Deck.Settings;

/// Deck's settings, on the shared panel from Foundation.
///
/// The tabs are the capability: the panel lays out the header, the title bar and the about
/// page; only the tabs differ per app (Deck keys on its console profiles).
internal static class DeckSettingsPanel
{
    /// Save: the host injects `DeckState.Update`, which applies a change to the stored settings.
    internal static Func<Func<DeckSettings, DeckSettings>, DeckSettings> Save { get; set; } = DeckState.Update;

    /// Read: the host injects `DeckState.ReadSettings`.
    internal static Func<DeckSettings> Read { get; set; } = DeckState.ReadSettings;

    /// The profiles, in the launcher's order and with the launcher's titles.
    internal static IReadOnlyList<(string Id, string Title)> ConsoleProfiles => new[]
    {
        ("powershell", "PowerShell"), ("cmd", Resources.Strings.Profile_Cmd),
        ("claude-resume", "Claude-Resume"), ("claude-new", "Claude-New"),
        ("chatgpt-resume", "ChatGPT-Resume"), ("chatgpt-new", "ChatGPT-New"),
    };

    /// The terminal colors.
    internal static IReadOnlyList<(string Id, string Title)> Themes => new[]
    {
        ("default", Resources.Strings.Theme_Default), ("deck", "Ion Storm"),
        ("forest", "Phosphor"), ("ember", "Solar Flare"),
        ("violet", "Ultraviolet"), ("graphite", "Hologram"),
    };

    /// The host's folder chooser. Injectable, so a test drives the panel without a live dialog.
    internal static Func<FrameworkElement, string, string?> PickFolder { get; set; } = static (owner, initial) =>
    {
        // Builds a fresh dialog on every call, so no chosen folder carries over from one use to
        // the next.
        var dialog = new OpenFolderDialog
        {
            Title = Resources.Strings.Settings_ChooseFolderTitle,
            Multiselect = false,
        };
        // The initial folder may be empty or no longer exist; only an existing folder is handed to
        // the dialog.
        if (Directory.Exists(initial))
        {
            dialog.InitialDirectory = initial;
        }
        // ShowDialog returns null or false when the dialog is cancelled or closed, and both yield
        // null, meaning "keep the current value".
        return dialog.ShowDialog(Window.GetWindow(owner)) == true ? dialog.FolderName : null;
    };

    /// The page's title—both the file's headline and the label of its tab in the list.
    public static string SectionTitle(SettingsSection section) => section switch
    {
        SettingsSection.General => Resources.Strings.Settings_TabGeneral,
        SettingsSection.Console => Resources.Strings.Settings_TabConsole,
        SettingsSection.Claude => Resources.Strings.Settings_TabClaude,
        SettingsSection.ChatGpt => Resources.Strings.Settings_TabChatGpt,
        SettingsSection.Privacy => Resources.Strings.Settings_SectionPrivacy,
        _ => Resources.Strings.Settings_TabAbout,
    };

    /// <summary>
    /// The default arm covers About and any section without its own case.
    /// </summary>
    private static string Glyph(SettingsSection section) => section switch
    {
        SettingsSection.General => "\uE713",   // Settings
        SettingsSection.Console => "\uE756",   // CommandPrompt
        SettingsSection.Claude => "\uE99A",    // Robot
        SettingsSection.ChatGpt => "\uE8BD",   // Code
        SettingsSection.Privacy => "\uEA18",   // Shield
        _ => "\uE946",                          // Info
    };

    /// The panel. It binds the shared `Preferences.Shared`.
    public static SettingsPanel Create(SettingsSection first = SettingsSection.General,
        bool dark = false, double scale = 1)
    {
        // One page per enum value, in declaration order; each page's content is built only when
        // `Build` runs for it. The DataContext lets switch rows bind to `Preferences` properties
        // by name.
        var panel = new SettingsPanel(
            Enum.GetValues<SettingsSection>().Select(section => new SettingsPage(
                section.ToString(),
                SectionTitle(section),
                Glyph(section),
                () => Build(section))).ToList(),
            Resources.Strings.Common_Close,
            new CoffeeLink(),
            AppIcons.Small(dark, scale),
            "Deck",
            AppInfo.Version) { DataContext = Preferences.Shared };
        AutomationProperties.SetName(panel.Sections, Resources.Strings.Settings_SectionsName);
        // The key must match the `section.ToString()` id given to each page above.
        panel.Select(first.ToString());
        return panel;
    }

    /// <summary>
    /// Any section without its own case gets the About page.
    /// </summary>
    private static FrameworkElement Build(SettingsSection section) => section switch
    {
        SettingsSection.General => GeneralPage(),
        SettingsSection.Console => ConsolePage(),
        SettingsSection.Claude => AssistantPage(
            SettingsSection.Claude, ["claude-new", "claude-resume"],
            Resources.Strings.Assistant_ClaudeBypass, Resources.Strings.Assistant_ClaudeBypassNote),
        SettingsSection.ChatGpt => AssistantPage(
            SettingsSection.ChatGpt, ["chatgpt-new", "chatgpt-resume"],
            Resources.Strings.Assistant_CodexBypass, Resources.Strings.Assistant_CodexBypassNote),
        SettingsSection.Privacy => PrivacyPage(),
        _ => AboutSection.Page(),
    };

    /// Language, folder sync and updates on one page.
    private static FrameworkElement GeneralPage()
    {
        // A null language means "system" and is held as "", so it matches the Tag of the first
        // item.
        var startedWith = Preferences.Shared.Language ?? "";
        var language = new ComboBox { MinWidth = 180, SelectedValuePath = "Tag" };
        language.Items.Add(new ComboBoxItem { Content = Resources.Strings.Language_System, Tag = "" });
        foreach (var (tag, name) in AppLanguage.Languages)
        {
            language.Items.Add(new ComboBoxItem { Content = name, Tag = tag });
        }
        // Set before SelectionChanged is attached, so the initial selection neither saves nor
        // shows the restart note.
        language.SelectedValue = startedWith;
        // A changed language takes effect after a restart.
        var restart = SettingsKit.Footer(Resources.Strings.Language_RestartNote);
        restart.Visibility = Visibility.Collapsed;
        language.SelectionChanged += (_, _) =>
        {
            var chosen = language.SelectedValue as string ?? "";
            // The "system" choice is stored as null, not "".
            Preferences.Shared.Language = chosen.Length > 0 ? chosen : null;
            // Picking the starting language again hides the note, since no restart is needed then.
            restart.Visibility = chosen == startedWith ? Visibility.Collapsed : Visibility.Visible;
        };

        // Created before the blocks because the sync section is built against this panel.
        var panel = new StackPanel();
        var blocks = new List<UIElement?>
        {
            SettingsKit.Card(SettingsKit.Row(Resources.Strings.Language_Label, null, language)),
            restart,
        };
        var engine = SettingsSyncSection.Engine;
        // Without a sync engine the page has no sync section.
        blocks.AddRange(engine is not null ? SettingsSyncSection.Build(panel, engine) : []);
        // The update section; absent in the test harness.
        blocks.AddRange(Deck.Direct.DirectApp.Updates?.SettingsSection() ?? []);
        foreach (var block in blocks)
        {
            // Entries may be null; they are skipped.
            if (block is not null) panel.Children.Add(block);
        }
        AutomationProperties.SetName(panel, SectionTitle(SettingsSection.General));
        return panel;
    }

    /// The install counting switch, with what it is and the opt-out.
    private static FrameworkElement PrivacyPage() => SettingsKit.Page(
        SectionTitle(SettingsSection.Privacy),
        SettingsKit.Card(SettingsKit.SwitchRow(
            Resources.Strings.Settings_CountInstallation, nameof(Preferences.CountInstallation))),
        SettingsKit.Footer(Resources.Strings.Settings_CountInstallationNote));

    /// The default profile, the startup folder and the terminal colors, on one page.
    private static FrameworkElement ConsolePage()
    {
        // Read once, so the page shows the settings as they were when it was built.
        var current = Read();
        // The with-expression replaces only DefaultProfile and keeps every other setting.
        var profile = Combo(ConsoleProfiles, current.DefaultProfile, id => Save(s => s with { DefaultProfile = id }));

        // allowEmpty is false, so an empty startup folder goes through `CheckedFolder` like any
        // other text.
        var (folderRow, folderError) = FolderRow(
            Resources.Strings.Console_StartupFolder,
            Resources.Strings.Console_StartupFolderNote,
            current.DefaultDirectory,
            allowEmpty: false,
            folder => Save(s => s with { DefaultDirectory = folder }));

        var theme = Combo(Themes, current.TerminalTheme, id => Save(s => s with { TerminalTheme = id }));

        return SettingsKit.Page(
            SectionTitle(SettingsSection.Console),
            SettingsKit.Card(
                SettingsKit.Row(Resources.Strings.Console_DefaultProfile,
                    Resources.Strings.Console_DefaultProfileNote, profile),
                folderRow,
                SettingsKit.Row(Resources.Strings.Console_Theme, Resources.Strings.Console_ThemeNote, theme)),
            folderError);
    }

    /// One page per assistant: its profiles, each with its working folder and bypass switch.
    private static FrameworkElement AssistantPage(SettingsSection section, string[] ids,
        string bypassTitle, string bypassNote)
    {
        var current = Read();
        var blocks = new List<UIElement>();
        foreach (var id in ids)
        {
            // A profile not yet stored shows the same default that `WithProfile` creates on first
            // save.
            var profile = current.Profiles.GetValueOrDefault(id) ?? new AssistantSettings("", true);
            var (row, error) = FolderRow(
                Resources.Strings.Assistant_WorkingFolder,
                Resources.Strings.Assistant_WorkingFolderNote,
                profile.Directory,
                allowEmpty: true,
                folder => Save(s => WithProfile(s, id, p => p with { Directory = folder })));

            var bypass = SettingsParts.Switch();
            bypass.IsChecked = profile.BypassPermissions;
            // Click fires only on user input, so setting IsChecked above does not save.
            bypass.Click += (_, _) => Save(s => WithProfile(s, id,
                p => p with { BypassPermissions = bypass.IsChecked == true }));

            // Every id passed in must appear in ConsoleProfiles; otherwise First throws.
            blocks.Add(SettingsKit.Header(ConsoleProfiles.First(profile => profile.Id == id).Title));
            blocks.Add(SettingsKit.Card(row, SettingsKit.Row(bypassTitle, bypassNote, bypass)));
            // Each profile's error line sits directly under its own card.
            blocks.Add(error);
        }
        blocks.Add(SettingsKit.Footer(Resources.Strings.Assistant_Note));

        var page = SettingsKit.Page(SectionTitle(section), [.. blocks]);
        // Guarded so a page with no children or a non-FrameworkElement first child is left alone.
        if (page.Children.Count > 0 && page.Children[0] is FrameworkElement first)
        {
            first.Margin = new Thickness(2, 0, 0, 6);
        }
        return page;
    }

    /// The settings with one assistant profile replaced.
    internal static DeckSettings WithProfile(DeckSettings settings, string id,
        Func<AssistantSettings, AssistantSettings> change)
    {
        // A fresh dictionary, so the map in the settings passed in stays unchanged; `with` would
        // share it.
        var profiles = new Dictionary<string, AssistantSettings>(settings.Profiles);
        // Adds the profile if missing, otherwise replaces it with the changed copy.
        profiles[id] = change(profiles.GetValueOrDefault(id) ?? new AssistantSettings("", true));
        return settings with { Profiles = profiles };
    }

    /// A picker that saves on selection.
    private static ComboBox Combo(IReadOnlyList<(string Id, string Title)> items, string selected,
        Action<string> chosen)
    {
        var box = new ComboBox { MinWidth = 180, SelectedValuePath = "Tag" };
        foreach (var (id, title) in items)
        {
            box.Items.Add(new ComboBoxItem { Content = title, Tag = id });
        }
        // Set before SelectionChanged is attached, so the initial value is not saved back. A value
        // matching no Tag leaves nothing selected.
        box.SelectedValue = selected;
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedValue is string id)
            {
                // A failed save is swallowed and the box keeps the new choice.
                Try(() => chosen(id));
            }
        };
        return box;
    }

    /// A folder row: a single-line field over a Choose button, and the error line the panel
    /// shows under the card when you type something that cannot work.
    private static (Grid Row, TextBlock Error) FolderRow(string title, string note, string value,
        bool allowEmpty, Action<string> save)
    {
        var error = SettingsKit.Footer("");
        error.Visibility = Visibility.Collapsed;
        // A resource reference, so the color follows theme changes.
        error.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");

        var field = new TextBox { Text = value, MinWidth = 260, MaxWidth = 360, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(field, title);
        // The last accepted value; unchanged text is neither checked nor saved again.
        var saved = value;
        // Checks and normalizes the typed folder, then saves it; a bad folder shows its message.
        void Commit()
        {
            var text = field.Text.Trim();
            // Typing back the saved value clears any error shown for an earlier attempt.
            if (text == saved)
            {
                error.Visibility = Visibility.Collapsed;
                return;
            }
            try
            {
                // Only assistant folders may be empty. `CheckedFolder` throws ArgumentException,
                // whose message becomes the error line.
                var normalized = allowEmpty && text.Length == 0 ? "" : DeckSettings.CheckedFolder(text);
                save(normalized);
                // The field shows the normalized form, and `saved` follows it, so the next focus
                // loss does nothing.
                saved = field.Text = normalized;
                error.Visibility = Visibility.Collapsed;
            }
            catch (ArgumentException exception)
            {
                error.Text = exception.Message;
                error.Visibility = Visibility.Visible;
            }
        }
        field.LostKeyboardFocus += (_, _) => Commit();
        field.KeyDown += (_, key) =>
        {
            if (key.Key == System.Windows.Input.Key.Enter)
            {
                Commit();
                // Marked handled so Enter goes no further once the folder is committed.
                key.Handled = true;
            }
        };

        var buttons = SettingsKit.Button(Resources.Strings.SettingsSync_Choose, () =>
        {
            // Starts from the typed folder, or from the console startup folder when the field is
            // blank.
            var folder = PickFolder(field, field.Text.Trim().Length > 0
                ? field.Text.Trim()
                : Read().DefaultDirectory);
            if (folder is not null)
            {
                // A picked folder is checked and saved through the same path as typed text.
                field.Text = folder;
                Commit();
            }
        });
        return (SettingsKit.Row(title, note, SettingsKit.Buttons(field, buttons)), error);
    }

    /// Runs a save; a failed file or settings error is ignored.
    private static void Try(Action action)
    {
        // Only these exception types are swallowed; any other propagates to the caller.
        try { action(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or System.Text.Json.JsonException) { }
    }
}
