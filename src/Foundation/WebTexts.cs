using System.Collections.Frozen;
using System.Globalization;
using System.Resources;
using System.Text.Json;
using Deck.Resources;

namespace Deck.Foundation;

/// The web pages read their words out of the string tables the apps already
/// carry, under a prefix, so the same sentence is one the app says and the
/// page says. There is no parallel set of words to fall behind.
public static class WebTexts
{
    public const string Prefix = "Web_";

    /// <summary>
    /// Read once from the invariant resource set and sorted ordinally, so the order is stable.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } = ReadKeys();

    /// The words as they are for a culture, keyed the way the page asks for
    /// them. A key is its own fallback.
    public static Dictionary<string, string> Bundle(CultureInfo culture) =>
        Keys.ToDictionary(key => key, key => Strings.ResourceManager.GetString(key, culture) ?? key);

    public static string Script(CultureInfo culture) =>
        "window.deckTexts = Object.freeze(" + JsonSerializer.Serialize(Bundle(culture)) + ");";

    private static List<string> ReadKeys()
    {
        var resources = Strings.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true)
            ?? throw new MissingManifestResourceException(nameof(Strings));

        return resources.Cast<System.Collections.DictionaryEntry>()
                        .Select(entry => (string)entry.Key)
                        .Where(key => key.StartsWith(Prefix, StringComparison.Ordinal))
                        .Order(StringComparer.Ordinal)
                        .ToList();
    }
}
