using System.Runtime.CompilerServices;

// Tests share Deck's static state (its preferences and settings files), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Deck.Tests;

/// <summary>
/// Moves all of Deck's local and roaming data into a throwaway folder before any test touches AppInfo.
/// </summary>
static class TestData {
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "deck-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init() {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("AEDECK_TEST_DATA", Folder);
    }

    /// <summary>A new empty folder under the test data folder.</summary>
    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Folder, Guid.NewGuid().ToString("N"))).FullName;
}
