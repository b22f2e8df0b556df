/*
 * Tests which shipped translation a culture is shown in, that every translation table matches the
 * English keys and placeholders, how Website builds localized addresses, and how VersionText
 * shortens versions.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Deck.Foundation;
using Deck.Resources;

namespace Deck.Tests;

public class LanguageAndWebsiteTests {
    static CultureInfo C(string name) => CultureInfo.GetCultureInfo(name);

    [Fact]
    public void ACultureShowsTheTranslationItFallsBackThrough() {
        // A regional culture falls back to its language, and Chinese maps to its script. A culture
        // with no translation, or the invariant one, shows English.
        Assert.Equal("de", AppLanguage.Shown(C("de-AT")));
        Assert.Equal("pt-BR", AppLanguage.Shown(C("pt-BR")));
        Assert.Equal("zh-Hans", AppLanguage.Shown(C("zh-CN")));
        Assert.Equal("zh-Hant", AppLanguage.Shown(C("zh-TW")));
        Assert.Equal("en", AppLanguage.Shown(C("pt-PT")));
        Assert.Equal("en", AppLanguage.Shown(CultureInfo.InvariantCulture));
    }

    [Fact]
    public void EachTranslationHasEveryKeyWithTheEnglishHolesAndCulturesFallBackThroughIt() {
        // The sorted list of {n} placeholders, so a translation may reorder them but must keep the
        // same set and count.
        static string Holes(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order());
        // The invariant table holds the English strings. tryParents is false so that only that
        // table itself is read.
        var english = Strings.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, false)!
            .Cast<DictionaryEntry>().ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value!);
        foreach (var (code, _) in AppLanguage.Languages.Where(language => language.Code != "en")) {
            // Here too tryParents is false, so a missing translation is not hidden by falling back
            // to English.
            var own = Strings.ResourceManager.GetResourceSet(C(code), true, false);
            Assert.True(own is not null, $"{code} has no strings table of its own");
            foreach (var (key, text) in english) {
                var translated = own.GetString(key);
                Assert.True(translated is not null, $"{code} lacks {key}");
                Assert.True(Holes(text) == Holes(translated), $"{code} {key}: holes {Holes(translated)}, English {Holes(text)}");
            }
        }
        // de-CH falls back to de, and zh-TW to zh-Hant. The NotEqual check shows that zh-Hant
        // really differs from English.
        Assert.Equal(Strings.ResourceManager.GetResourceSet(C("de"), true, false)!.GetString("Menu_Settings"),
            Strings.ResourceManager.GetString("Menu_Settings", C("de-CH")));
        Assert.Equal(Strings.ResourceManager.GetResourceSet(C("zh-Hant"), true, false)!.GetString("Menu_Settings"),
            Strings.ResourceManager.GetString("Menu_Settings", C("zh-TW")));
        Assert.NotEqual(english["Menu_Settings"], Strings.ResourceManager.GetString("Menu_Settings", C("zh-TW")));
    }

    [Fact]
    public void WebsiteAddressesUseTheCulturesFolderOrNone() {
        // The folder is the shown translation's code in lower case, and English gets no folder.
        // pt_BR is read with an underscore too.
        Assert.Equal("https://belsarel.com/de/deck/help", Website.Url(Website.Page.Help, C("de-CH")));
        Assert.Equal("https://belsarel.com/pt-br/deck/whats-new", Website.Url(Website.Page.WhatsNew, C("pt-BR")));
        Assert.Equal("https://belsarel.com/zh-hans/support", Website.Url(Website.Page.Support, C("zh-CN")));
        Assert.Equal("https://belsarel.com/deck/privacy", Website.Url(Website.Page.Privacy, C("pt-PT")));
        Assert.Equal("https://belsarel.com/deck", Website.Url(Website.Page.Home, C("en-US")));
        Assert.Equal("https://belsarel.com/deck/download", Website.Url(Website.Page.Download, (string?)null));
        Assert.Equal("pt-br", Website.Folder("pt_BR"));
        Assert.Null(Website.Folder("en"));
        Assert.Null(Website.Folder((string?)null));
        // The coffee address has no product segment and ends in the #coffee fragment.
        Assert.Equal("https://belsarel.com/ja/#coffee", Website.CoffeeUrl(C("ja-JP")));
        Assert.Equal("https://belsarel.com/#coffee", Website.CoffeeUrl(C("en-GB")));
    }

    [Fact]
    public void VersionTextShowsTheBuildAndRevisionOnlyWhenSet() {
        // A build or revision of zero is left out, and the revision, when set, is shown in
        // parentheses.
        Assert.Equal("2.5", VersionText.Format(new Version(2, 5)));
        Assert.Equal("2.5", VersionText.Format(new Version(2, 5, 0, 0)));
        Assert.Equal("2.5.1", VersionText.Format(new Version(2, 5, 1)));
        Assert.Equal("2.5 (42)", VersionText.Format(new Version(2, 5, 0, 42)));
        Assert.Equal("2.5.1 (42)", VersionText.Format(new Version(2, 5, 1, 42)));
    }
}
