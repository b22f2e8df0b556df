namespace Deck.Foundation;

/// <summary>
/// The website's suggest-an-idea page for a product.
/// </summary>
public static class WebIdea
{
    /// <summary>
    /// The idea page in the language's folder, or the site's default one when it has none, carrying
    /// the installation id, built the same way as <see cref="WebReview.Address"/>.
    /// </summary>
    public static Uri Address(string product, string language, string install) =>
        WebReview.Page(product, "idea", language, install);
}
