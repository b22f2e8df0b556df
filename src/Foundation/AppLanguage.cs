using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using Deck.Resources;

namespace Deck.Foundation;

/// <summary>
/// Deck's display language: auto-detected from the OS, unless the user picked one in the general preferences.
/// </summary>
public static class AppLanguage
{
    /// <summary>
    /// The translations this release carries — the codes the OS or a preference can name
    /// (<para>The shown one can vary by the preferred language; <see cref="Shown"/></para>),
    /// and each language's own name for the picker.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Name)> Languages =
    [
        ("en", "English"),
        ("de", "Deutsch"),
        ("fr", "Français"),
        ("es", "Español"),
        ("it", "Italiano"),
        ("pt-BR", "Português (Brasil)"),
        ("ja", "日本語"),
        ("zh-Hans", "简体中文"),
        ("zh-Hant", "繁體中文"),
        ("ko", "한국어"),
        ("el", "Ελληνικά"),
    ];

    /// <summary>
    /// Sets the UI thread's culture — the preference's when it names a known culture, else the OS's own —
    /// the resources' culture and WPF's language from it. Call once, at the start of the app.
    /// </summary>
    public static void Apply()
    {
        // A missing or unknown preference falls back to the OS's UI culture.
        var culture = Chosen() ?? CultureInfo.CurrentUICulture;

        // The default covers threads started later, and CurrentUICulture covers this thread, which
        // is already running.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        Strings.Culture = culture;
        // This sets the default Language of every element, which XAML uses to format bindings.
        // OverrideMetadata throws if it is called twice for the same type, which is why Apply is
        // called only once.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
    }

    /// <summary>
    /// The translation Deck shows — the code of whichever of Deck's ones the current UI culture falls back
    /// through, English when it's none.
    /// </summary>
    public static string Code => Shown(CultureInfo.CurrentUICulture);

    /// <summary>
    /// The translation a culture shows — the code of whichever of Deck's ones it falls back through,
    /// English when it's none.
    /// </summary>
    public static string Shown(CultureInfo culture)
    {
        // The walk goes through parents until it reaches the invariant culture, whose name is
        // empty. "de-AT" gives "de", "zh-CN" reaches "zh-Hans" through its parent, and "pt-PT"
        // reaches "pt" and then the invariant culture, so it gets "en".
        for (var candidate = culture; !string.IsNullOrEmpty(candidate.Name); candidate = candidate.Parent)
        {
            foreach (var (code, _) in Languages)
            {
                if (string.Equals(candidate.Name, code, StringComparison.OrdinalIgnoreCase))
                {
                    return code;
                }
            }
        }

        return "en";
    }

    private static CultureInfo Chosen()
    {
        var name = Preferences.Shared.Language;
        // A null or empty preference means auto-detect.
        if (name is not { Length: > 0 })
        {
            return null;
        }

        try
        {
            // A name that isn't a known culture returns null instead of throwing at startup.
            return CultureInfo.GetCultureInfo(name);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }
}
