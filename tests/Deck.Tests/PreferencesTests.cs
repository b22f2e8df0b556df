/*
 * Checks that values set on one Preferences instance are written where a fresh Load reads them,
 * and that an unreadable preferences.json falls back to defaults. Also checks that
 * InstallCountSettings.LastSentDay takes the later day, whether the shared instance or another one
 * wrote it.
 */
using Deck.Direct;
using Deck.Foundation;

namespace Deck.Tests;

public class PreferencesTests {
    [Fact]
    public void WhatOneInstanceSetsAFreshLoadReads() {
        var set = Preferences.Load();
        var changed = new List<string?>();
        // Records each changed property name, so the test can prove that setting CheckForUpdates
        // raised PropertyChanged.
        set.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        var update = new StoredUpdate("2.1.0", "https://belsarel.example/d", "https://belsarel.example/n",
            "https://belsarel.example/f.exe", 1234, "ab12", "c2ln", true);
        var checkedAt = new DateTimeOffset(2025, 3, 14, 9, 26, 53, TimeSpan.Zero);
        set.Language = "de";
        set.CheckForUpdates = false;
        set.AvailableUpdate = update;
        set.LastUpdateCheck = checkedAt;
        set.CriticalUpdateAlert = new UpdateAlert("2.1.0", checkedAt.AddHours(1));
        set.SettingsSyncLastModified = checkedAt.AddDays(-1);

        // A separate Load reads from disk, so equal values show they were persisted and not just
        // held in memory.
        var read = Preferences.Load();
        Assert.Equal("de", read.Language);
        Assert.False(read.CheckForUpdates);
        Assert.Equal(update, read.AvailableUpdate);
        Assert.Equal(checkedAt, read.LastUpdateCheck);
        Assert.Equal(new UpdateAlert("2.1.0", checkedAt.AddHours(1)), read.CriticalUpdateAlert);
        Assert.Equal(checkedAt.AddDays(-1), read.SettingsSyncLastModified);
        Assert.Contains(nameof(Preferences.CheckForUpdates), changed);

        // A file that can't be read gives the defaults.
        File.WriteAllText(Path.Combine(AppInfo.SettingsFolder, "preferences.json"), "{ not json");
        var unreadable = Preferences.Load();
        Assert.True(unreadable.CheckForUpdates);
        Assert.Null(unreadable.AvailableUpdate);
    }

    [Fact]
    public void LastSentDayTakesTheLaterOfDiskAndOwn() {
        // In the first case the other instance wrote the later day (01-05 over 01-02); in the
        // second the shared instance holds it (01-09 over 01-07), and both times the later one
        // wins.
        var own = Preferences.Shared;
        var other = Preferences.Load();
        own.LastInstallCount = "2025-01-02";
        other.LastInstallCount = "2025-01-05";
        Assert.Equal("2025-01-05", new InstallCountSettings().LastSentDay);

        own.LastInstallCount = "2025-01-09";
        other.LastInstallCount = "2025-01-07";
        Assert.Equal("2025-01-09", new InstallCountSettings().LastSentDay);
    }
}
