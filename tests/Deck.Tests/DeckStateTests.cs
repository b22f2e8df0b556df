/*
 * Tests how DeckState saves and checks settings, how DeckSettings.Normalize repairs them, and how
 * OpenForLaunch restores per-window workspace layouts. Settings and workspaces live in the real
 * per-user files, so each test first deletes what it relies on, and NoWorkspaces clears the
 * layouts. Layouts follow a cycle of opening for launch, setting the layout, flushing and
 * disposing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Deck.Foundation;

namespace Deck.Tests;

public class DeckStateTests {
    /// <summary>
    /// The folder where DeckState keeps one layout file per window.
    /// </summary>
    static readonly string Workspaces = Path.Combine(AppInfo.LocalDataFolder, "Deck", "Workspaces");

    static JsonElement Value(object value) => JsonSerializer.SerializeToElement(value);

    static void NoWorkspaces() {
        if (Directory.Exists(Workspaces)) Directory.Delete(Workspaces, recursive: true);
    }

    [Fact]
    public void SaveSettingStoresEachFieldAndRefusesTheRest() {
        // Starts from no settings file, so only the values saved below are present.
        if (File.Exists(DeckState.SettingsFile)) File.Delete(DeckState.SettingsFile);
        var folder = TestData.NewFolder();
        // Set so that the %DECK_TEST_FOLDER% expansion in the next save can be checked.
        Environment.SetEnvironmentVariable("DECK_TEST_FOLDER", folder);
        DeckState.SaveSetting("defaultProfile", null, Value("claude-new"));
        // Folders have variables expanded and the trailing separator and blanks trimmed.
        DeckState.SaveSetting("defaultDirectory", null, Value(" %DECK_TEST_FOLDER%/ "));
        DeckState.SaveSetting("terminalTheme", null, Value("forest"));
        // Per-assistant settings are keyed by profile, and the trailing "/" is trimmed here as
        // well.
        DeckState.SaveSetting("directory", "chatgpt-new", Value(folder + "/"));
        // Only the bypass flag is saved, so the folder stays "" and the bypass is false.
        DeckState.SaveSetting("bypassPermissions", "claude-resume", Value(false));
        var saved = DeckState.ReadSettings();
        Assert.Equal(("claude-new", folder, "forest"), (saved.DefaultProfile, saved.DefaultDirectory, saved.TerminalTheme));
        Assert.Equal(new AssistantSettings(folder), saved.Profiles["chatgpt-new"]);
        Assert.Equal(new AssistantSettings("", false), saved.Profiles["claude-resume"]);
        // A blank assistant folder is kept as "" and means the default folder.
        var blank = DeckState.SaveSetting("directory", "chatgpt-new", Value("  "));
        Assert.Equal(new AssistantSettings(), blank.Profiles["chatgpt-new"]);

        // Snapshot taken before the refused saves. The file being unchanged afterwards shows that
        // a refusal writes nothing.
        var file = File.ReadAllText(DeckState.SettingsFile);
        // Refused are an unknown field, a default profile that is not allowed, an unknown theme, a
        // non-string folder, a missing or relative folder, a folder for a non-assistant profile, a
        // non-boolean bypass, and a global field given with a profile.
        foreach (var (field, profile, value) in new (string, string?, object)[] {
            ("fontSize", null, "12"),
            ("defaultProfile", null, "ssh"),
            ("terminalTheme", null, "neon"),
            ("defaultDirectory", null, 5),
            ("defaultDirectory", null, Path.Combine(folder, "gone")),
            ("defaultDirectory", null, "relative"),
            ("directory", "ssh", folder),
            ("bypassPermissions", "claude-new", "yes"),
            ("terminalTheme", "claude-new", "forest"),
        })
            Assert.Throws<ArgumentException>(() => DeckState.SaveSetting(field, profile, Value(value)));
        Assert.Equal(file, File.ReadAllText(DeckState.SettingsFile));
    }

    [Fact]
    public void NormalizeKeepsExactlyTheFourAssistantsAndAKnownTheme() {
        // ssh is dropped, missing assistants get defaults, a whitespace folder becomes "" and an
        // unknown theme becomes "default". Yet "cmd" is kept as the default profile.
        var normal = DeckSettings.Normalize(new DeckSettings {
            DefaultProfile = "cmd", DefaultDirectory = "/work", TerminalTheme = "neon",
            Profiles = new() { ["claude-new"] = new(" \t", false), ["ssh"] = new("/elsewhere") },
        });
        Assert.Equal(DeckSettings.Assistants, normal.Profiles.Keys);
        Assert.Equal(new AssistantSettings("", false), normal.Profiles["claude-new"]);
        Assert.Equal(new AssistantSettings(), normal.Profiles["chatgpt-resume"]);
        Assert.Equal(("cmd", "/work", "default"), (normal.DefaultProfile, normal.DefaultDirectory, normal.TerminalTheme));
        // Null profiles are replaced by defaults for all four assistants.
        Assert.Equal(DeckSettings.Assistants, DeckSettings.Normalize(new DeckSettings { Profiles = null! }).Profiles.Keys);

        // Some values are refused outright rather than repaired: ssh as the default profile, and a
        // blank default folder.
        Assert.Throws<ArgumentException>(() => DeckSettings.Normalize(new DeckSettings { DefaultProfile = "ssh" }));
        Assert.Throws<ArgumentException>(() => DeckSettings.Normalize(new DeckSettings { DefaultDirectory = " " }));
    }

    [Fact]
    public void AWindowsLayoutIsFlushedAndReadBackAtTheNextLaunch() {
        NoWorkspaces();
        var layout = new JsonObject { ["version"] = 1, ["workspaces"] = new JsonArray(new JsonObject { ["name"] = "Main" }) };
        var saved = layout.ToJsonString();
        // With no workspace files, launching gives a single window with no layout.
        using (var first = Assert.Single(DeckState.OpenForLaunch())) {
            Assert.Null(first.Layout);
            first.SetLayout(layout);
            // The layout is written as it was when set.
            layout["workspaces"]!.AsArray().Add(new JsonObject());
            // Only version 1 is accepted, and the refusal leaves the earlier layout in place.
            Assert.Throws<ArgumentException>(() => first.SetLayout(new JsonObject { ["version"] = 2, ["workspaces"] = new JsonArray() }));
            // Flush writes the layout, and disposing the state ends this launch before the next
            // one reads it.
            first.Flush();
        }
        using (var again = Assert.Single(DeckState.OpenForLaunch()))
            Assert.Equal(saved, again.Layout!.ToJsonString());
    }

    [Fact]
    public void AnUnreadableLayoutIsSetAsideAndItsWindowStartsEmpty() {
        NoWorkspaces();
        Directory.CreateDirectory(Workspaces);
        // Broken JSON, a version given as a string, and version 2 are each unreadable. Each file
        // is renamed with the .json.*.invalid pattern and its window opens empty.
        foreach (var text in new[] { "{ broken", """{"version":"1","workspaces":[]}""", """{"version":2,"workspaces":[]}""" })
            File.WriteAllText(Path.Combine(Workspaces, Guid.NewGuid().ToString("N") + ".json"), text);
        // Only files named by an id are workspaces.
        File.WriteAllText(Path.Combine(Workspaces, "notes.json"), "{}");

        var states = DeckState.OpenForLaunch();
        try {
            Assert.Equal(3, states.Count);
            Assert.All(states, state => Assert.Null(state.Layout));
            Assert.Equal(3, Directory.GetFiles(Workspaces, "*.json.*.invalid").Length);
        } finally {
            // Every state is disposed even when an assertion fails.
            foreach (var state in states) state.Dispose();
        }
    }
}
