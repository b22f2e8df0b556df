using System.Globalization;
using Deck.Settings;

namespace Deck.Tests;

public class AboutTests {
    const string Install = "3f2b8c1e-9d4a-4e6b-a1c7-5e0f2d9b7a64";

    [Fact]
    public void ReviewAndIdeaAddressesUseTheSiteFolderAndCarryTheInstall() {
        var before = CultureInfo.CurrentUICulture;
        try {
            // pt-BR is one of Deck's languages and the site has its folder, in lower case.
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("pt-BR");
            Assert.Equal($"https://belsarel.com/pt-br/deck/review?install={Install}", AboutSection.ReviewAddress(Install));
            Assert.Equal($"https://belsarel.com/pt-br/deck/idea?install={Install}", AboutSection.IdeaAddress(Install));

            // Swedish falls back to English, which the site serves without a folder.
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("sv-SE");
            Assert.Equal($"https://belsarel.com/deck/review?install={Install}", AboutSection.ReviewAddress(Install));
            Assert.Equal($"https://belsarel.com/deck/idea?install={Install}", AboutSection.IdeaAddress(Install));
        } finally {
            CultureInfo.CurrentUICulture = before;
        }
    }
}
