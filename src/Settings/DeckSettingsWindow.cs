/*
 * Hosts the settings panel in one shared window. ShowSingle creates the window on its first call,
 * can jump to a section, brings the window forward and queues keyboard focus into the section
 * list. The constructor builds the panel using the window's DPI scale and accent, and once the
 * panel has loaded, FitToPanel resizes the window around the measured sidebar. Closing clears the
 * shared reference, so the next ShowSingle builds a fresh window.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using Deck.Foundation;
using Deck.Resources;

namespace Deck.Settings;

internal sealed class DeckSettingsWindow : Window
{
    public const double PageWidth = 680;
    public const double MinimumPageWidth = 620;
    public const double StartHeight = 600;
    public const double MinimumHeight = 420;
    private static DeckSettingsWindow? s_shared;
    private readonly SettingsPanel _panel;

    internal static DeckSettingsWindow? Current => s_shared;

    public static void ShowSingle(SettingsSection? section, bool dark)
    {
        // A null section only matters when the window is first created, where it falls back to the
        // enum's default value; an existing window keeps its current page.
        s_shared ??= new(section.GetValueOrDefault(), dark);
        if (section is { } wanted) s_shared._panel.Select(wanted.ToString());
        if (!s_shared.IsVisible) s_shared.Show();
        if (s_shared.WindowState == WindowState.Minimized) s_shared.WindowState = WindowState.Normal;
        s_shared.Activate();
        // Queued at Input priority so focus moves after showing and activation are processed; the
        // null check covers a window closed before this runs.
        s_shared.Dispatcher.BeginInvoke(() => s_shared?._panel.FocusSections(), System.Windows.Threading.DispatcherPriority.Input);
    }

    private DeckSettingsWindow(SettingsSection first, bool dark)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.Settings_WindowTitle;
        Width = 880;
        Height = StartHeight;
        MinWidth = 820;
        MinHeight = MinimumHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Deck;component/assets/icons/belsarel-deck/kit4/deck-" + (TaskbarDark ? "dark" : "light") + ".ico"));

        _panel = DeckSettingsPanel.Create(first, dark, System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
        DeckLook.ApplyPanelAccent(_panel, dark);
        _panel.CloseRequested += Close;
        Content = _panel;
        InputBindings.Add(new KeyBinding(new CloseCommand(this), Key.W, ModifierKeys.Control));

        Closed += (_, _) => s_shared = null;
        _panel.Loaded += (_, _) => FitToPanel();
    }

    internal void ThemeChanged(bool dark) =>
        Dispatcher.BeginInvoke(() => DeckLook.ApplyPanelAccent(_panel, dark), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

    /// <summary>
    /// Reads the Windows taskbar theme value; a missing or non-integer value counts as light, and
    /// only 0 means dark.
    /// </summary>
    private static bool TaskbarDark =>
        Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "SystemUsesLightTheme", 1) is int v && v == 0;

    private void PanelLoaded(object sender, RoutedEventArgs e) => FitToPanel();

    private void FitToPanel()
    {
        // UpdateLayout forces a measure so SidebarActualWidth is already measured, and the sidebar
        // is never taken as narrower than 200.
        _panel.UpdateLayout();
        var sidebar = Math.Max(200, _panel.SidebarActualWidth);
        MinWidth = sidebar + MinimumPageWidth;
        var previous = ActualWidth;
        Width = sidebar + PageWidth;
        // Example: a 220 sidebar gives MinWidth 840 and Width 900, and from an 880-wide window
        // Left moves by -10 to keep the centre in place; with ActualWidth still 0 the shift is
        // skipped.
        if (previous > 0) Left += (previous - Width) / 2;
    }
}

internal sealed class CloseCommand(Window window) : ICommand
{
    private readonly Window _window = window;

    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _window.Close();
}
