using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Deck.Foundation;

/// <summary>
/// One app's file in the synced folder: who wrote it and when, the values every platform shares,
/// and a section per platform. Members this version doesn't know are kept as they are.
/// </summary>
public sealed class SettingsFile
{
    /// <summary>
    /// The section this build reads and writes: Deck is the Windows app.
    /// </summary>
    private const string Platform = Direct.InstallCounter.Platform;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private SettingsFile(JsonObject root, DateTimeOffset modified,
                         IReadOnlyDictionary<string, JsonElement> shared,
                         IReadOnlyDictionary<string, JsonElement> ownSystem)
    {
        Root = root;
        Modified = modified;
        Shared = shared;
        OwnSystem = ownSystem;
    }

    /// <summary>
    /// The whole file, for a write that keeps what others put there.
    /// </summary>
    public JsonObject Root { get; }

    /// <summary>
    /// When the file's settings last changed, as its writer stamped it.
    /// </summary>
    public DateTimeOffset Modified { get; }

    public IReadOnlyDictionary<string, JsonElement> Shared { get; }

    /// <summary>
    /// This platform's section; empty when the file has none.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> OwnSystem { get; }

    /// <summary>
    /// Example: "D:\Sync" and "deck" give "D:\Sync\BelsaRel Settings\deck.json".
    /// </summary>
    public static string PathFor(string folder, string appId) =>
        Path.Combine(folder, "BelsaRel Settings", appId + ".json");

    /// <summary>
    /// The file, or null when the text isn't this app's file: not JSON, another app's, without a
    /// readable stamp, or with a section that isn't an object.
    /// </summary>
    public static SettingsFile? Parse(string text, string appId)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }

        if (node is not JsonObject root
            || Text(root, "app") != appId
            || Text(root, "modified") is not { } stamp
            || !DateTimeOffset.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var modified)
            || Section(root, "shared") is not { } shared
            || Section(root, Platform) is not { } ownSystem)
        {
            return null;
        }

        return new SettingsFile(root, modified, shared, ownSystem);
    }

    /// <summary>
    /// The file's new text: <paramref name="root"/> (or a new file) with this app's details, its
    /// stamp, and the exported values set in the shared and this platform's sections. Every other
    /// member, in the root and in those sections, stays as it was.
    /// </summary>
    public static string Write(JsonObject? root, string appId, string version, string syncId, DateTimeOffset modified,
                               IDictionary<string, JsonNode?> shared, IDictionary<string, JsonNode?> ownSystem)
    {
        root ??= new JsonObject();
        root["app"] = appId;
        root["version"] = version;
        root["syncId"] = syncId;
        // UTC to the second, e.g. "2025-03-14T09:26:53Z".
        root["modified"] = modified.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        Merge(root, "shared", shared);
        Merge(root, Platform, ownSystem);
        return root.ToJsonString(Options);
    }

    /// <summary>
    /// The time without its fraction of a second, as the file stores it.
    /// </summary>
    public static DateTimeOffset Whole(DateTimeOffset time) =>
        new(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Offset);

    private static string? Text(JsonObject root, string name) =>
        root[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// A missing section reads as empty; one that isn't an object as null.
    /// </summary>
    private static Dictionary<string, JsonElement>? Section(JsonObject root, string name) => root[name] switch
    {
        null => [],
        JsonObject section => section.ToDictionary(member => member.Key,
                                                   member => JsonSerializer.SerializeToElement(member.Value)),
        _ => null,
    };

    private static void Merge(JsonObject root, string name, IDictionary<string, JsonNode?> values)
    {
        if (root[name] is not JsonObject section)
        {
            root[name] = section = new JsonObject();
        }

        foreach (var (key, value) in values)
        {
            section[key] = value;
        }
    }
}
