using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Deck.Foundation;

namespace Deck.Tests;

public class WebTextsTests {
    [Fact]
    public void BundleGivesEveryWebKeyItsEnglishText() {
        var table = XDocument.Load(TablePath()).Root!.Elements("data")
            .Where(data => data.Attribute("name")!.Value.StartsWith(WebTexts.Prefix, StringComparison.Ordinal))
            .ToDictionary(data => data.Attribute("name")!.Value, data => data.Element("value")!.Value);

        var bundle = WebTexts.Bundle(CultureInfo.GetCultureInfo("en-US"));

        Assert.NotEmpty(table);
        // Same keys, and each the table's words rather than the key it falls back to.
        Assert.Equal(table.OrderBy(text => text.Key, StringComparer.Ordinal),
            bundle.OrderBy(text => text.Key, StringComparer.Ordinal));
    }

    /// <summary>The English table in the source tree, beside this file's project.</summary>
    private static string TablePath([CallerFilePath] string self = "") =>
        Path.Combine(Path.GetDirectoryName(self)!, "..", "..", "src", "Resources", "Strings.resx");
}
