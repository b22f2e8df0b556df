namespace Deck.Foundation;

/// <summary>
/// The website's write-a-review page for a product.
/// </summary>
public static class WebReview
{
    /// <summary>
    /// The review page in the language's folder, or the site's default one when it has none, carrying
    /// the installation id. For example "de" and a product "deck" give
    /// https://belsarel.com/de/deck/review?install=ID.
    /// </summary>
    public static Uri Address(string product, string language, string install) =>
        Page(product, "review", language, install);

    /// <summary>
    /// A product's page on the site, with the installation id as its query. An empty id (none yet)
    /// leaves the query off.
    /// </summary>
    internal static Uri Page(string product, string leaf, string language, string install)
    {
        var page = Website.Folder(language) is { } folder
            ? $"{Website.Home}/{folder}/{product}/{leaf}"
            : $"{Website.Home}/{product}/{leaf}";

        return new Uri(install.Length > 0 ? $"{page}?install={Uri.EscapeDataString(install)}" : page);
    }
}
