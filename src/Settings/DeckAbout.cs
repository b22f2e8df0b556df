using Deck.Direct;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Deck.Resources;
using Deck.Foundation;

namespace Deck.Settings;

/// Deck's About, on the shared layout with Deck's links and the installation id.
public static class AboutSection
{
    /// How long the copy button stays "Copied" before it returns.
    private static readonly TimeSpan CopiedFor = TimeSpan.FromSeconds(1.5);

    /// The installation id, or "" when there is none.
    internal static string Install =>
        InstallCounter.InstallFor(new InstallCountSettings(), InstallationId.MachineId) ?? "";

    /// The panel's content: title, version, tagline, the id, the links, the privacy entry.
    public static StackPanel Page() => Page(Install, CopyToClipboard);

    /// The write-a-review address.
    public static string ReviewAddress(string? install = null) =>
        WebReview.Address("deck", AppLanguage.Code, install ?? Install).AbsoluteUri;

    /// The suggest-an-idea address.
    public static string IdeaAddress(string? install = null) =>
        WebIdea.Address("deck", AppLanguage.Code, install ?? Install).AbsoluteUri;

    /// <summary>
    /// The id and the copy action are parameters, so the page can be built with any id and without
    /// the clipboard.
    /// </summary>
    internal static StackPanel Page(string install, Action<string> copy)
    {
        // Website, idea and review links are fixed once, with the current UI culture and this id,
        // when the page is built.
        var culture = System.Globalization.CultureInfo.CurrentUICulture;
        var website = Website.Url(Website.Page.Home, culture);
        var idea = IdeaAddress(install);
        var review = ReviewAddress(install);

        var installField = new TextBox
        {
            Text = install,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(installField, Strings.Settings_InstallationId);
        // The button starts with an empty action; the copy handler is attached below, once the
        // timer exists.
        var copyButton = SettingsKit.Button(Strings.Common_Copy, () => { });
        var timer = new DispatcherTimer { Interval = CopiedFor };
        timer.Tick += (_, _) =>
        {
            // Stopped on its first tick, so the label resets only once.
            timer.Stop();
            copyButton.Content = Strings.Common_Copy;
        };
        copyButton.Click += (_, _) =>
        {
            copy(install);
            copyButton.Content = Strings.QuickAccess_Copied;
            // Restarting means the 1.5 seconds count from the last click, not the first.
            timer.Stop();
            timer.Start();
        };

        var installRow = new StackPanel();
        installRow.Children.Add(SettingsKit.Row(Strings.Settings_InstallationId, null,
            SettingsKit.Buttons(installField, copyButton)));
        // Read when the page is built; toggling the counting switch does not change this hint
        // until the page is built again.
        var hint = SettingsParts.Sub(Preferences.Shared.CountInstallation
            ? Strings.Settings_InstallationIdNote
            : Strings.Settings_InstallationIdNote + " " + Strings.Settings_InstallationIdNeedsCount);
        hint.Margin = new Thickness(0, 0, 0, 10);
        installRow.Children.Add(hint);

        var footer = SettingsParts.Note(AppInfo.Copyright + "  " + Strings.About_MadeInSwitzerland);
        footer.Margin = new Thickness(2, 18, 0, 0);

        return SettingsParts.About(AppIcons.Logo, "Deck",
            string.Format(Strings.About_Version, AppInfo.Version),
            Strings.About_Tagline,
        [
            SettingsParts.Group(Strings.Settings_Links,
            [
                SettingsParts.LinkLine("deckapp.example", () => Browser.Open(website), website),
                SettingsParts.LinkLine(Strings.About_WhatsNew, () => Browser.Open(Website.Page.WhatsNew)),
                SettingsParts.LinkLine(Strings.Settings_Support, () => Browser.Open(Website.Page.Support)),
                SettingsParts.LinkLine(Strings.Review_Write, () => Browser.Open(review)),
                SettingsParts.LinkLine(Strings.Settings_BuyCoffee, () => Browser.Open(CoffeeLink.Address), CoffeeLink.Address),
                SettingsParts.LinkLine(Strings.Idea_Suggest, () => Browser.Open(idea)),
            ]),
            // The privacy summary and the link to the policy.
            SettingsParts.Group(Strings.Settings_SectionPrivacy,
            [
                SettingsParts.Row(Strings.Settings_PrivacyHeadline, Strings.Privacy_Text),
                SettingsParts.LinkLine(Strings.Settings_PrivacyPolicy, () => Browser.Open(Website.Page.Privacy)),
            ]),
        ], [(Strings.Settings_InstallationId, installRow)], footer);
    }

    private static void CopyToClipboard(string text)
    {
        // Clipboard.SetText can throw while another process holds the clipboard; a failed copy is
        // ignored, and the button still shows "Copied".
        try { System.Windows.Clipboard.SetText(text); } catch (Exception) { }
    }
}

/// Opens Deck's links in the browser.
public static class Browser
{
    /// Where a link opens; null opens the default browser. Injected by previews and tests.
    internal static Action<string>? Opening { get; set; }

    /// Opens the address; a failure to start the browser is ignored.
    public static void Open(string url)
    {
        // An injected opener replaces the browser entirely.
        if (Opening is not null)
        {
            Opening(url);
            return;
        }
        // UseShellExecute is needed to hand a URL to the default browser; .NET defaults it to
        // false.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// A page of the website in the reader's language.
    public static void Open(Website.Page page) =>
        Open(Website.Url(page, System.Globalization.CultureInfo.CurrentUICulture));
}
