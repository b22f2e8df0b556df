/*
 * Tests SettingsSyncEngine on a shared folder. Two engines exchange settings and preferences
 * through it, and a read imports a file only if it is newer than the last one applied. A folder
 * that is gone or a file that can't be parsed leaves the engine in a waiting or error status
 * without overwriting anything. A write keeps JSON keys it does not know. NoTimers makes every
 * timer inert, so only the explicit Enable, Read, Write and SyncNow calls touch the file.
 */
using System.Text.Json.Nodes;
using Deck.Foundation;
using Deck.Settings;

namespace Deck.Tests;

public class SettingsSyncTests {
    /// <summary>Timers that never fire, so no watcher or poll reads behind the test's back.</summary>
    sealed class NoTimers : TimeProvider {
        /// <summary>
        /// The returned timer's Change does nothing, so the callback is never invoked.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) => new Never();

        sealed class Never : ITimer {
            public bool Change(TimeSpan dueTime, TimeSpan period) => true;
            public void Dispose() { }
            public ValueTask DisposeAsync() => default;
        }
    }

    /// <summary>
    /// "deck" is the same name the tests pass to SettingsFile.PathFor and find as the file's "app"
    /// value; sync bookkeeping lives in the given Preferences.
    /// </summary>
    static SettingsSyncEngine Engine(Preferences preferences, ISyncedSettings settings) =>
        new("deck", "1.0.0", settings, new SyncState(preferences), new NoTimers());

    [Fact]
    public void AChangeOnOneComputerIsImportedByTheOther() {
        var folder = TestData.NewFolder();
        // Computer A keeps Deck's settings.json; computer B keeps its settings in memory.
        var preferencesA = Preferences.Load();
        var preferencesB = Preferences.Load();
        var settingsB = new DeckSettings();
        using var a = Engine(preferencesA, new SyncedDeckSettings(preferencesA));
        // B's settings live only in the local settingsB: the getter returns it, and the updater
        // applies the change function and stores the result back.
        using var b = Engine(preferencesB, new SyncedDeckSettings(preferencesB, () => settingsB, change => settingsB = change(settingsB)));

        // Sets A's side before either engine is enabled; the new claude-new profile has
        // BypassPermissions false.
        DeckState.Update(s => s with {
            TerminalTheme = "forest", DefaultProfile = "cmd",
            Profiles = new(s.Profiles) { ["claude-new"] = new AssistantSettings("", false) },
        });
        preferencesA.CheckForUpdates = false;
        // A enables first without taking folder settings, and B enables second and takes them; the
        // asserts show B then holds A's theme, profile and preference.
        a.Enable(folder, useFolderSettings: false);
        b.Enable(folder, useFolderSettings: true);

        Assert.Equal("forest", settingsB.TerminalTheme);
        Assert.Equal("cmd", settingsB.DefaultProfile);
        Assert.False(settingsB.Profiles["claude-new"].BypassPermissions);
        // chatgpt-new, which this test never set, reads BypassPermissions true on B.
        Assert.True(settingsB.Profiles["chatgpt-new"].BypassPermissions);
        Assert.False(preferencesB.CheckForUpdates);

        settingsB = settingsB with { TerminalTheme = "ember" };
        preferencesB.CheckForUpdates = true;
        // B writes its changed theme and preference; A's Read returning true means it imported
        // them.
        b.Write();
        Assert.True(a.Read());
        Assert.Equal("ember", DeckState.ReadSettings().TerminalTheme);
        Assert.True(preferencesA.CheckForUpdates);

        // A file no newer than the last one applied is not imported again.
        DeckState.Update(s => s with { TerminalTheme = "violet" });
        // The file has not changed since A last imported it, so Read returns false, the local
        // "violet" stays, and the status remains Synced.
        Assert.False(a.Read());
        Assert.Equal("violet", DeckState.ReadSettings().TerminalTheme);
        Assert.Equal(SettingsSyncStatus.Synced, a.Status);
    }

    [Fact]
    public void TheFolderOrFileInTroubleIsLeftAlone() {
        var preferences = Preferences.Load();
        using var engine = Engine(preferences, new SyncedDeckSettings(preferences));

        // A folder path that does not exist leaves the engine waiting, not failing.
        engine.Enable(Path.Combine(TestData.NewFolder(), "gone"), useFolderSettings: false);
        Assert.Equal(SettingsSyncStatus.WaitingForFolder, engine.Status);

        var folder = TestData.NewFolder();
        var path = SettingsFile.PathFor(folder, "deck");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ not json");
        // The corrupt file gives CannotRead, and SyncNow must not replace it, as the byte-for-byte
        // check shows.
        engine.Enable(folder, useFolderSettings: true);
        Assert.Equal(SettingsSyncStatus.CannotRead, engine.Status);
        engine.SyncNow();
        Assert.Equal("{ not json", File.ReadAllText(path));

        // What another app or a newer version wrote survives a write.
        File.WriteAllText(path, """
            {"app": "deck", "modified": "2020-01-01T00:00:00Z", "future": "kept",
             "shared": {"editor.font": "Mono"}, "macos": {"dock": true}}
            """);
        // Write merges into the existing object: "future", the other "shared" entry and the
        // "macos" section survive, and terminal.theme is added under "shared".
        engine.Write();
        var root = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.Equal("kept", (string?)root["future"]);
        Assert.Equal("Mono", (string?)root["shared"]!["editor.font"]);
        Assert.True((bool?)root["macos"]!["dock"]);
        Assert.NotNull(root["shared"]!["terminal.theme"]);
        Assert.Equal(SettingsSyncStatus.Synced, engine.Status);
    }
}
