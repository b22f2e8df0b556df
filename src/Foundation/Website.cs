using System.Collections.Frozen;

namespace Deck.Foundation;

/// The places on the website and the language folders it has.
public static class Website
{
    public enum Page { Home, Help, WhatsNew, Privacy, Download, Support }

    public const string Home = "https://belsarel.com";
    public const string Product = "deck";

    private static readonly HashSet<string> Folders = new()
    {
        "de", "fr", "es", "it", "ja", "ko", "pt-br", "zh-hans", "zh-hant", "el",
    };

    /// The website folder for a language, or null when the site has no page in
    /// it.
    public static string? Folder(string? language)
    {
        // Null becomes empty and finds nothing. "pt_BR" becomes "pt-br".
        var key = (language ?? "").Replace('_', '-').ToLowerInvariant();
        return Folders.Contains(key) ? key : null;
    }

    /// Walks up a culture's own chain: "pt-PT", then "pt", then the site's
    /// default, which is the one without a prefix.
    public static string? Folder(System.Globalization.CultureInfo culture)
    {
        // Stops at the invariant culture, whose name is empty. "zh-Hans-CN" finds "zh-hans" one
        // step up.
        for (var at = culture; !string.IsNullOrEmpty(at.Name); at = at.Parent)
        {
            if (Folder(at.Name) is { } folder)
            {
                return folder;
            }
        }

        return null;
    }

    public static string Url(Page page, System.Globalization.CultureInfo culture) => Url(page, Folder(culture));

    /// The Coffee section's own address for a culture, falling back to the
    /// English page's when the site has no folder for it.
    public static string CoffeeUrl(System.Globalization.CultureInfo culture) =>
        Folder(culture) is { } folder ? $"{Home}/{folder}/#coffee" : $"{Home}/#coffee";

    public static string Url(Page page, string? folder)
    {
        var leaf = page switch
        {
            Page.Home => Product,
            Page.Help => $"{Product}/help",
            Page.WhatsNew => $"{Product}/whats-new",
            Page.Privacy => $"{Product}/privacy",
            Page.Download => $"{Product}/download",
            _ => "support",
        };

        return folder is null ? $"{Home}/{leaf}" : $"{Home}/{folder}/{leaf}";
    }
}
