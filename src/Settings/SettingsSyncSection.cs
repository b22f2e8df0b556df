using System.IO;
using System.Windows;
using System.Windows.Controls;
using Deck.Direct;
using Deck.Foundation;
using Deck.Resources;

namespace Deck.Settings;

/// <summary>
/// The Settings pane section for keeping preferences in a synced folder.
///
/// One engine for the whole app, made here at launch and started only when sync is on.
/// </summary>
internal static class SettingsSyncSection
{
    /// <summary>The app's engine. Kept so a "Sync Now" reaches the one
    /// already watching the folder.</summary>
    public static SettingsSyncEngine? Engine { get; private set; }

    /// <summary>Makes the engine and starts it if sync is on. Called at launch.</summary>
    public static void Start()
    {
        var preferences = Preferences.Shared;
        var version = UpdateNotifier.CurrentVersion;
        // Version.Build is -1 when the version has no build part, so 1.4 becomes "1.4.0" rather
        // than "1.4.-1".
        Engine = new SettingsSyncEngine("deck", $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}", new SyncedDeckSettings(preferences), new SyncState(preferences));

        // `CheckForUpdates` lives in Preferences, not in DeckSettings, so the settings hook below
        // never sees it — it needs a push of its own.
        preferences.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Preferences.CheckForUpdates)) Engine.LocalChanged();
        };

        // DeckState is on the app's core, so the push is marshalled onto the main thread first.
        DeckState.SettingsWritten += (before, after) =>
        {
            if (SyncedDeckSettings.Travels(before, after))
                Application.Current?.Dispatcher.BeginInvoke(Engine.LocalChanged);
        };

        // The engine exists even with sync off, so Build and "Sync Now" always have one to talk
        // to.
        if (preferences.SettingsSyncEnabled) Engine.Start();
    }

    /// <summary>The section page: the toggle, the folder and the Sync button.</summary>
    public static UIElement[] Build(FrameworkElement owner, SettingsSyncEngine engine)
    {
        var preferences = Preferences.Shared;

        var toggle = SettingsParts.Switch();
        toggle.IsChecked = preferences.SettingsSyncEnabled;

        var folder = SettingsKit.Secondary("");
        folder.TextTrimming = TextTrimming.CharacterEllipsis;
        folder.TextWrapping = TextWrapping.NoWrap;

        var status = SettingsKit.Secondary("");
        var syncNow = SettingsKit.Button(Strings.SettingsSync_SyncNow, engine.SyncNow);

        void Refresh()
        {
            // The switch is read back from preferences rather than trusted, because a failed or
            // cancelled start may have left it out of step.
            toggle.IsChecked = preferences.SettingsSyncEnabled;
            // With no folder the placeholder shows and the tooltip is null, so no tooltip appears.
            folder.Text = preferences.SettingsSyncFolder ?? Strings.SettingsSync_NoFolder;
            folder.ToolTip = preferences.SettingsSyncFolder;
            syncNow.IsEnabled = preferences.SettingsSyncEnabled;
            // StatusText gives an empty sentence for any state it doesn't name, and for Synced
            // with no recorded time.
            status.Text = StatusText(engine.Status, preferences.SettingsSyncLastSynced);
        }

        toggle.Click += async (_, _) =>
        {
            if (toggle.IsChecked == true)
            {
                // The remembered folder is reused only if it still exists; otherwise the user has
                // to pick again.
                var folderPath = preferences.SettingsSyncFolder is {} remembered && System.IO.Directory.Exists(remembered)
                    ? remembered
                    : Pick(owner);
                // A cancelled picker or a cancelled question turns the switch back off, so it
                // never shows on while the engine stays disabled.
                if (folderPath is null || !await StartAsync(owner, engine, folderPath)) toggle.IsChecked = false;
            }
            else engine.Disable();

            Refresh();
        };

        var choose = SettingsKit.Button(Strings.SettingsSync_Choose, async () =>
        {
            if (Pick(owner) is not {} path) return;

            // With sync on the new folder happens at once, and one that already holds settings
            // (which is what another computer usually left there) gets asked first.
            if (preferences.SettingsSyncEnabled) await StartAsync(owner, engine, path);
            else preferences.SettingsSyncFolder = path;

            Refresh();
        });

        var folderRow = SettingsKit.Row(Strings.SettingsSync_Folder, null, choose);
        ((StackPanel)folderRow.Children[0]).Children.Add(folder);

        // This row's left side is the sentence, not a title and a second line.
        var syncRow = SettingsKit.Row("", null, syncNow);
        ((StackPanel)syncRow.Children[0]).Children.Clear();
        ((StackPanel)syncRow.Children[0]).Children.Add(status);

        // The engine can finish a sync, or fall into the trouble state, while the pane is open.
        // Kept by name so it can be taken off again when the pane goes (`Build` has no way to be
        // tidied up after, and the engine outlives any one pane).
        void Changed() => owner.Dispatcher.BeginInvoke(Refresh);
        engine.StatusChanged += Changed;
        // Without this, every pane opened would leave a handler on the long-lived engine, each
        // refreshing controls that are gone.
        owner.Unloaded += (_, _) => engine.StatusChanged -= Changed;

        Refresh();

        return
        [
            SettingsKit.Header(Strings.SettingsSync_Section),
            SettingsKit.Card(SettingsKit.Row(Strings.SettingsSync_Keep, null, toggle), folderRow, syncRow),
            SettingsKit.Footer(Strings.SettingsSync_Note),
        ];
    }

    /// <summary>The status sentence for the engine's state.</summary>
    internal static string StatusText(SettingsSyncStatus status, DateTimeOffset? lastSynced) => status switch
    {
        SettingsSyncStatus.WaitingForFolder => Strings.SettingsSync_Waiting,
        SettingsSyncStatus.CannotRead => Strings.SettingsSync_CannotRead,
        SettingsSyncStatus.Synced when lastSynced is {} synced => synced.ToLocalTime().Date == System.DateTime.Today
            ? string.Format(Strings.SettingsSync_LastSyncedToday, synced.ToLocalTime().ToString(
                "t", System.Globalization.CultureInfo.CurrentCulture))
            : string.Format(Strings.SettingsSync_LastSyncedOn,
                synced.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture),
                synced.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture)),
        _ => "",
    };

    private static string? Pick(FrameworkElement owner)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Strings.SettingsSync_ChooseFolderTitle };
        if (Preferences.Shared.SettingsSyncFolder is {} current && Directory.Exists(current))
            dialog.InitialDirectory = current;
        // ShowDialog returns null when the dialog is closed, so only an explicit true yields a
        // folder.
        return dialog.ShowDialog(Window.GetWindow(owner)) == true ? dialog.FolderName : null;
    }

    /// <summary>Starts on a folder, after asking where the settings come from if there are any there.</summary>
    private static async Task<bool> StartAsync(FrameworkElement owner, SettingsSyncEngine engine, string folder)
    {
        var useFolderSettings = true;
        // A folder with no settings in it goes straight to Enable, without asking.
        if (engine.FolderHasSettings(folder))
        {
            var choice = await new AlertDialog(
                    string.Format(Strings.SettingsSync_AskTitle, "Deck"),
                    Strings.SettingsSync_Note,
                    [Strings.SettingsSync_UseFolder, Strings.SettingsSync_UseThis, Strings.Common_Cancel], 2)
                .Present(Window.GetWindow(owner));

            // Cancel returns before Enable, so nothing changes. From the Choose button the new
            // folder is then not remembered either.
            if (choice == 2) return false;
            useFolderSettings = choice == 0;
        }

        engine.Enable(folder, useFolderSettings);
        return true;
    }
}
