namespace Deck.Foundation;

/// Major and minor, the build when there is one, and the revision in
/// parentheses when there is one.
public static class VersionText
{
    public static string Format(Version version)
    {
        var text = version.Build > 0
            ? $"{version.Major}.{version.Minor}.{version.Build}"
            : $"{version.Major}.{version.Minor}";

        return version.Revision > 0 ? $"{text} ({version.Revision})" : text;
    }
}
