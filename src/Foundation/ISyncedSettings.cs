using System.Text.Json;
using System.Text.Json.Nodes;

namespace Deck.Foundation;

/// <summary>
/// The app's side of settings sync: what it shares, and how it takes in what another computer
/// shared.
/// </summary>
public interface ISyncedSettings
{
    /// <summary>
    /// The values shared with every platform, and those for this platform only, by key.
    /// </summary>
    (IDictionary<string, JsonNode?>, IDictionary<string, JsonNode?>) Export();

    /// <summary>
    /// Applies the file's shared values and this platform's section. Unknown keys and values of the
    /// wrong kind are ignored.
    /// </summary>
    void Import(IReadOnlyDictionary<string, JsonElement> shared,
                IReadOnlyDictionary<string, JsonElement> system);
}
