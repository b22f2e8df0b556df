using System.Globalization;
using Deck.Foundation;

namespace Deck.Tests;

public class LanguageAndWebsiteTests {
    static CultureInfo C(string name) => CultureInfo.GetCultureInfo(name);

    [Fact]
    public void ACultureShowsTheTranslationItFallsBackThrough() {
        Assert.Equal("de", AppLanguage.Shown(C("de-AT")));
        Assert.Equal("pt-BR", AppLanguage.Shown(C("pt-BR")));
        Assert.Equal("zh-Hans", AppLanguage.Shown(C("zh-CN")));
        Assert.Equal("zh-Hant", AppLanguage.Shown(C("zh-TW")));
        Assert.Equal("en", AppLanguage.Shown(C("pt-PT")));
        Assert.Equal("en", AppLanguage.Shown(CultureInfo.InvariantCulture));
    }

    [Fact]
    public void WebsiteAddressesUseTheCulturesFolderOrNone() {
        Assert.Equal("https://belsarel.com/de/deck/help", Website.Url(Website.Page.Help, C("de-CH")));
        Assert.Equal("https://belsarel.com/pt-br/deck/whats-new", Website.Url(Website.Page.WhatsNew, C("pt-BR")));
        Assert.Equal("https://belsarel.com/zh-hans/support", Website.Url(Website.Page.Support, C("zh-CN")));
        Assert.Equal("https://belsarel.com/deck/privacy", Website.Url(Website.Page.Privacy, C("pt-PT")));
        Assert.Equal("https://belsarel.com/deck", Website.Url(Website.Page.Home, C("en-US")));
        Assert.Equal("https://belsarel.com/deck/download", Website.Url(Website.Page.Download, (string?)null));
        Assert.Equal("pt-br", Website.Folder("pt_BR"));
        Assert.Null(Website.Folder("en"));
        Assert.Null(Website.Folder((string?)null));
        Assert.Equal("https://belsarel.com/ja/#coffee", Website.CoffeeUrl(C("ja-JP")));
        Assert.Equal("https://belsarel.com/#coffee", Website.CoffeeUrl(C("en-GB")));
    }

    [Fact]
    public void VersionTextShowsTheBuildAndRevisionOnlyWhenSet() {
        Assert.Equal("2.5", VersionText.Format(new Version(2, 5)));
        Assert.Equal("2.5", VersionText.Format(new Version(2, 5, 0, 0)));
        Assert.Equal("2.5.1", VersionText.Format(new Version(2, 5, 1)));
        Assert.Equal("2.5 (42)", VersionText.Format(new Version(2, 5, 0, 42)));
        Assert.Equal("2.5.1 (42)", VersionText.Format(new Version(2, 5, 1, 42)));
    }
}
