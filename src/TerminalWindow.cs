/*
 * Hosts a local web page in WebView2 that draws terminal panes, and exchanges JSON messages with
 * it to run those panes and save their layout. The native title bar holds menus, workspace tabs
 * and buttons, and each of its commands is posted to the page. The page must send "ready" before
 * anything else is handled. The window then sends "init", starts a PaneConnection for each "start"
 * request, and forwards that pane's output and exit back to the page. Layout saves are flushed to
 * DeckState through a short debounce timer, and setting writes are chained so they run one at a
 * time. Closing is cancelled once so the page can hand over a final snapshot before the state is
 * flushed and the window really closes.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Deck.Direct;
using Deck.Foundation;
using Deck.Resources;
using Deck.Settings;
using Panel = System.Windows.Controls.Panel;
using Res = Deck.Resources.Strings;
using Point = System.Windows.Point;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace Deck;

internal sealed class TerminalWindow : Window
{
    /// <summary>
    /// Set in BuildLayout, which the constructor runs before the window handle exists, so
    /// ApplyTheme can dereference it with the null-forgiving operator.
    /// </summary>
    private CompactTitleBar? bar;
    /// <summary>
    /// Key is the page's paneKey as normalized by Guid.ToString, and Started is the UTC time the
    /// pane was launched. Changes are made as `with` copies, so RefreshClaudeMetadata can detect a
    /// concurrent change by record equality.
    /// </summary>
    private sealed record PaneInfo(string Key, string Profile, string Directory,
        string? SessionId = null, string? Name = null, DateTime Started = default);
    /// <summary>
    /// Emptied and refilled with one button per workspace on every "workspaces" message from the
    /// page.
    /// </summary>
    private readonly StackPanel workspaceTabs = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    private readonly ScrollViewer workspaceScroll = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Focusable = false
    };
    private readonly System.Windows.Controls.Button orientationButton = new();
    private readonly TextBlock orientationGlyph = new()
    { FontFamily = Ui.IconFont, FontSize = 16 };
    private readonly System.Windows.Controls.Grid body = new();
    /// <summary>
    /// Mirrors the orientation the page last reported. It is changed only through ShowOrientation
    /// and read when the Edit menu opens, to label the move-tabs item.
    /// </summary>
    private bool verticalTabs;
    /// <summary>
    /// Cloud session id to link, gathered from every page fetched for the current cloudRequestId.
    /// Only ids found here can be opened by OpenCloudSession.
    /// </summary>
    private readonly Dictionary<string, Uri> cloudLinks = new(StringComparer.Ordinal);
    /// <summary>
    /// cloudRequestId names the picker that is currently listing. cloudNext is the only cursor
    /// accepted for its next page, and null means there are no more pages.
    /// </summary>
    private string? cloudRequestId, cloudNext;
    /// <summary>
    /// Non-null while a page fetch is in flight, which makes a continuation request arriving
    /// meanwhile return without fetching.
    /// </summary>
    private CancellationTokenSource? cloudListing;

    /// <summary>
    /// The add button is added to the tab DockPanel before the scroll viewer because LastChildFill
    /// stretches the last child. That way the tabs take the remaining width and the add button
    /// stays docked on the right.
    /// </summary>
    private void BuildLayout()
    {
        // Binds to the implicit Window style through a dynamic resource reference, so replacing
        // the theme resources restyles the window.
        SetResourceReference(StyleProperty, typeof(Window));
        var add = BarGlyph("\ue710", Res.Web_NewWorkspace,
            Res.Web_NewWorkspaceShortcut, 14);
        add.Click += delegate { WorkspaceCommand("add"); };
        var tabs = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(add, System.Windows.Controls.Dock.Right);
        add.Margin = new Thickness(2, 0, 0, 0);
        tabs.Children.Add(add);
        workspaceScroll.Content = workspaceTabs;
        // Turns the wheel into horizontal scrolling at half the delta. A wheel notch of +120 moves
        // the offset 60 pixels left, and -120 moves it 60 pixels right. Handled keeps the event
        // from scrolling anything else.
        workspaceScroll.PreviewMouseWheel += delegate (object _, System.Windows.Input.MouseWheelEventArgs e)
        {
            workspaceScroll.ScrollToHorizontalOffset(
                workspaceScroll.HorizontalOffset - e.Delta / 2d);
            e.Handled = true;
        };
        tabs.Children.Add(workspaceScroll);
        AutomationProperties.SetName(workspaceTabs, Res.Web_WorkspaceTabs);
        orientationButton.SetResourceReference(StyleProperty, "BarButton");
        orientationButton.Content = orientationGlyph;
        orientationButton.Click += delegate { WorkspaceCommand("orientation"); };
        // Starts in the horizontal state until the page reports its orientation in a "workspaces"
        // message.
        ShowOrientation(false);
        var settingsButton = BarGlyph("\ue713", Res.Web_Settings,
            Res.Web_Settings, 16);
        settingsButton.Click += delegate { ShowSettings(); };
        var menu = Menus();
        var top = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(menu, System.Windows.Controls.Dock.Left);
        top.Children.Add(menu);
        tabs.Margin = new Thickness(12, 0, 0, 0);
        top.Children.Add(tabs);
        bar = new CompactTitleBar(this, top, [orientationButton, settingsButton]);
        bar.Icon = Icon;
        bar.DimWhenInactive(menu);
        // The browser fills the body below the title bar, and root, which holds the whole shell,
        // becomes the window content.
        body.Children.Add(browser);
        var shell = new DockPanel();
        DockPanel.SetDock(bar, System.Windows.Controls.Dock.Top);
        shell.Children.Add(bar); shell.Children.Add(body);
        root.Children.Add(shell);
        Content = root;
    }

    /// <summary>
    /// Builds the File, Edit and Help menus. Their actions are routed to the page through
    /// WorkspaceCommand. The gesture strings only set InputGestureText, so they are labels and bind
    /// no keys here.
    /// </summary>
    private System.Windows.Controls.Menu Menus()
    {
        var menu = new System.Windows.Controls.Menu
        {
            Background = System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14
        };
        var file = new System.Windows.Controls.MenuItem { Header = Res.Menu_File };
        file.Items.Add(MenuItem(Res.Web_NewTab,
            () => PageCommand("newTab"), "Ctrl+Shift+T"));
        file.Items.Add(MenuItem(Res.Web_NewWorkspace,
            () => WorkspaceCommand("add"), "Ctrl+Alt+T"));
        file.Items.Add(new Separator());
        file.Items.Add(MenuItem(Res.Web_ClosePane,
            () => PageCommand("closePane"), "Ctrl+Shift+W"));
        file.Items.Add(MenuItem(Res.Web_CloseTab,
            () => PageCommand("closeTab")));
        file.Items.Add(MenuItem(Res.Web_CloseWorkspace,
            () => PageCommand("closeWorkspace")));
        file.Items.Add(new Separator());
        file.Items.Add(MenuItem(Res.Menu_Settings, () => ShowSettings()));
        file.Items.Add(new Separator());
        file.Items.Add(MenuItem(Res.Menu_Exit, Close, "Alt+F4"));
        menu.Items.Add(file);

        var edit = new System.Windows.Controls.MenuItem { Header = Res.Menu_Edit };
        edit.Items.Add(MenuItem(Res.Web_Copy,
            () => PageCommand("copy"), "Ctrl+Shift+C"));
        edit.Items.Add(MenuItem(Res.Web_Paste,
            () => PageCommand("paste"), "Ctrl+Shift+V"));
        edit.Items.Add(new Separator());
        edit.Items.Add(MenuItem(Res.Web_SplitRight,
            () => PageCommand("splitRight"), "Ctrl+Alt+Right"));
        edit.Items.Add(MenuItem(Res.Web_SplitDown,
            () => PageCommand("splitDown"), "Ctrl+Alt+Down"));
        edit.Items.Add(new Separator());
        // Created with an empty header, which SubmenuOpened fills in from verticalTabs each time
        // the Edit menu opens.
        var position = MenuItem("", () => WorkspaceCommand("orientation"));
        edit.Items.Add(position);
        edit.SubmenuOpened += delegate
        {
            position.Header = verticalTabs
                ? Res.Web_MoveTabsTop : Res.Web_MoveTabsLeft;
        };
        menu.Items.Add(edit);

        var help = new System.Windows.Controls.MenuItem { Header = Res.Menu_Help };

        // Rebuilt on each opening so the update-available item appears only while
        // DirectApp.Updates reports an available update.
        void BuildHelp()
        {
            help.Items.Clear();
            help.Items.Add(MenuItem(
                string.Format(CultureInfo.CurrentCulture, Res.Help_AppHelp, "Deck"),
                delegate { Browser.Open(Website.Page.Help); }));
            help.Items.Add(MenuItem(Res.About_WhatsNew,
                delegate { Browser.Open(Website.Page.WhatsNew); }));
            help.Items.Add(new Separator());

            if (DirectApp.Updates?.Available != null)
                help.Items.Add(MenuItem(Res.Tray_UpdateAvailable,
                    delegate { DirectApp.Updates?.Show(); }));
            help.Items.Add(MenuItem(Res.Tray_CheckForUpdates,
                delegate { DirectApp.Updates?.CheckFromMenu(); }));
            help.Items.Add(MenuItem(Res.Review_Write, delegate
            { Browser.Open(AboutSection.ReviewAddress(null)); }));
            help.Items.Add(MenuItem(Res.Idea_Suggest, delegate
            { Browser.Open(AboutSection.IdeaAddress(null)); }));
            help.Items.Add(MenuItem(Res.Settings_Support,
                delegate { Browser.Open(Website.Page.Support); }));
            help.Items.Add(new Separator());
            help.Items.Add(MenuItem(
                string.Format(CultureInfo.CurrentCulture, Res.About_Title, "Deck"),
                delegate { ShowSettings(SettingsSection.About); }));
        }
        BuildHelp();
        // SubmenuOpened is a routed event, so the source check rebuilds the menu only when the
        // Help item itself opened.
        help.SubmenuOpened += delegate (object _, RoutedEventArgs e)
        {
            if (ReferenceEquals(e.OriginalSource, help)) BuildHelp();
        };
        menu.Items.Add(help);
        foreach (var item in menu.Items.OfType<System.Windows.Controls.MenuItem>())
        {
            item.Loaded += delegate { CompactTitleBar.FitMenuItem(item); };
        }

        return menu;
    }

    /// <summary>
    /// Commands are dropped before the page is ready or once closing has begun. Focus returns to
    /// the browser so typing goes back to the terminal. An index of -1 marks a command that is not
    /// aimed at one workspace.
    /// </summary>
    private void WorkspaceCommand(string command, int index = -1)
    {
        if (!ready || closing) return;
        browser.Focus();
        Send(new { type = "workspaceCommand", command, index });
    }

    /// <summary>
    /// Sends the same workspaceCommand message; the separate name only reflects how the caller uses
    /// it.
    /// </summary>
    private void PageCommand(string command) => WorkspaceCommand(command);

    /// <summary>
    /// Makes an icon-font button for the title bar. name is the accessible name and tip is the
    /// tooltip text.
    /// </summary>
    private static System.Windows.Controls.Button BarGlyph(string glyph, string name,
        string tip, double size)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = new TextBlock
            {
                Text = glyph,
                FontFamily = Ui.IconFont,
                FontSize = size
            },
            ToolTip = tip
        };
        button.SetResourceReference(StyleProperty, "BarButton");
        AutomationProperties.SetName(button, name);
        return button;
    }

    /// <summary>
    /// The label describes the action the button will take: while vertical, the button offers to
    /// move the tabs to the top. The vertical glyph is also rotated 180 degrees around its centre.
    /// </summary>
    private void ShowOrientation(bool vertical)
    {
        verticalTabs = vertical;
        var label = vertical ? Res.Web_MoveTabsTop : Res.Web_MoveTabsLeft;
        orientationGlyph.Text = vertical ? "\ue90e" : "\ue90c";
        orientationGlyph.RenderTransformOrigin = new Point(.5, .5);
        orientationGlyph.RenderTransform = vertical
            ? new System.Windows.Media.RotateTransform(180) : System.Windows.Media.Transform.Identity;
        orientationButton.ToolTip = label;
        AutomationProperties.SetName(orientationButton, label);
    }

    /// <summary>
    /// Expects an "items" array of names, an integer "current" and an optional boolean "vertical";
    /// a non-string item becomes an empty name. If "items" or "current" is missing, an exception
    /// reaches Receive's handler, which sends nothing because no pane id has been read yet.
    /// </summary>
    private void ShowWorkspaces(JsonElement message)
    {
        var names = message.GetProperty("items").EnumerateArray()
            .Select(item => item.GetString() ?? "").ToList();
        var current = message.GetProperty("current").GetInt32();
        if (message.TryGetProperty("vertical", out var vertical) &&
            (vertical.ValueKind is JsonValueKind.True or JsonValueKind.False))
        {
            ShowOrientation(vertical.GetBoolean());
        }

        workspaceTabs.Children.Clear();
        for (var i = 0; i < names.Count; i++)
            workspaceTabs.Children.Add(WorkspaceTab(i, names[i], i == current));
        // An index out of range, such as -1, skips scrolling. Loaded priority delays BringIntoView
        // until the new buttons have been laid out and have sizes.
        if (current >= 0 && current < workspaceTabs.Children.Count)
            Dispatcher.BeginInvoke(new Action(() =>
                (workspaceTabs.Children[current] as FrameworkElement)?.BringIntoView()),
                DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The index is captured in every handler. This stays correct because the whole strip is
    /// rebuilt from the page's order on each update.
    /// </summary>
    private System.Windows.Controls.Button WorkspaceTab(int index, string name, bool selected)
    {
        var content = new StackPanel
        { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            Text = "\ue81e", FontFamily = Ui.IconFont, FontSize = 14,
            Opacity = .8, Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Text = name, MaxWidth = 180,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        var close = new System.Windows.Controls.Button
        {
            Content = "\ue711", FontSize = 9, Width = 20, Height = 20,
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = Res.Web_CloseWorkspace
        };
        close.SetResourceReference(StyleProperty, "GlyphButton");
        AutomationProperties.SetName(close, Res.Web_CloseWorkspace);
        // ButtonBase.Click bubbles, so without Handled the close click would also reach the
        // enclosing tab button and send "select" for the workspace being closed.
        close.Click += delegate (object _, RoutedEventArgs e)
        { WorkspaceCommand("close", index); e.Handled = true; };
        content.Children.Add(close);
        var button = new System.Windows.Controls.Button
        {
            Content = content,
            Margin = new Thickness(0, 0, 4, 0),
            ToolTip = name
        };
        button.SetResourceReference(StyleProperty, "WorkspaceTab");
        if (selected)
        {
            button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
                "DeckTabSelected");
            button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty,
                "DeckTabSelectedBorder");
        }
        AutomationProperties.SetName(button, name);
        button.Click += delegate { WorkspaceCommand("select", index); };
        // Handled stops the double-click from being treated further up, and the rename is left to
        // the page.
        button.MouseDoubleClick += delegate (object _, MouseButtonEventArgs e)
        { WorkspaceCommand("rename", index); e.Handled = true; };
        var menu = new ContextMenu
        { FontFamily = SystemFonts.MessageFontFamily, FontSize = 14 };
        menu.Items.Add(MenuItem(Res.Web_RenameWorkspace,
            () => WorkspaceCommand("rename", index)));
        menu.Items.Add(MenuItem(Res.Web_CloseWorkspace,
            () => WorkspaceCommand("close", index)));
        button.ContextMenu = menu;
        // MousePoint opens the context menu at the cursor instead of below the tab.
        ContextMenuService.SetPlacement(button, PlacementMode.MousePoint);
        return button;
    }

    /// <summary>
    /// Gesture text is display-only, and null becomes an empty string.
    /// </summary>
    private static System.Windows.Controls.MenuItem MenuItem(string title,
        Action action, string? gesture = null)
    {
        var item = new System.Windows.Controls.MenuItem { Header = title, InputGestureText = gesture ?? "" };
        item.Click += delegate { action(); };
        return item;
    }

    /// <summary>
    /// Virtual host name that the browser maps onto the UI folder. Page is the only top-level URI
    /// allowed to load and the only accepted source of messages.
    /// </summary>
    private const string Host = "deck-terminal.example";
    private const string Page = "https://" + Host + "/index.html";
    /// <summary>
    /// Registry key whose AppsUseLightTheme and SystemUsesLightTheme values LightThemeOff reads.
    /// </summary>
    private const string Personalize =
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private readonly WebView2 browser = new();
    private readonly System.Windows.Controls.Grid root = new();
    /// <summary>
    /// panes and paneInfo are keyed by the pane id the page chooses, while identities is keyed by
    /// paneKey, which saved layout leaves carry.
    /// </summary>
    private readonly Dictionary<string, PaneConnection> panes = new();
    /// <summary>
    /// ready is true from the page's first "ready" message until navigation, process failure or
    /// close. Send checks it, so nothing is posted to a page that is not listening.
    /// </summary>
    private bool ready, dark, closing;
    /// <summary>
    /// Null until the first ApplyTheme, so that first call always loads an icon.
    /// </summary>
    private bool? darkWindowIcon;
    private readonly DeckState state;
    private readonly Dictionary<string, PaneInfo> paneInfo = new();
    /// <summary>
    /// Resolved session identities waiting to be written into saved layout leaves. SaveLayout drops
    /// keys that no longer appear in the layout.
    /// </summary>
    private readonly Dictionary<string, PaneInfo> identities = new();
    /// <summary>
    /// ChatGPT panes whose full session id is still unknown, mapped from pane id to the id prefix
    /// and optional name the page supplied.
    /// </summary>
    private readonly Dictionary<string, (string Prefix, string? Name)> pendingCodex = new();
    /// <summary>
    /// Holds ids with a lookup in flight, so the timer cannot start a second one for the same pane.
    /// </summary>
    private readonly HashSet<string> lookingUp = new();
    /// <summary>
    /// Earliest UTC time for the next lookup retry. A missing entry reads as DateTime.MinValue,
    /// which means the lookup can run now.
    /// </summary>
    private readonly Dictionary<string, DateTime> nextLookup = new();
    /// <summary>
    /// Start requests still waiting on setting writes or session listing. ClosePane and ClosePanes
    /// cancel them through these sources.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> pendingStarts = new();
    /// <summary>
    /// Cancelled in ReleasePersistence. Every background operation links its token to this one.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Layout debounce. SaveLayout starts the timer only if it is stopped, so a burst of saves
    /// flushes once, 180 ms after the first save rather than the last.
    /// </summary>
    private readonly Timer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };
    private readonly Timer metadataTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private DeckSettings settings = new();
    /// <summary>
    /// Tail of the chain of setting writes. Start preparation and session listing wait on it so
    /// they read the settings the page has just changed.
    /// </summary>
    private Task settingWrites = Task.CompletedTask;
    /// <summary>
    /// The refresh started by the metadata timer; a new one starts only after this completes.
    /// </summary>
    private Task claudeRefresh = Task.CompletedTask;
    /// <summary>
    /// Completed when the page answers BeforeClose with its "closingWorkspace" snapshot.
    /// </summary>
    private TaskCompletionSource? closingSnapshot;
    /// <summary>
    /// finalizing marks that the close sequence has begun, and allowClose lets the final Close go
    /// through without being cancelled.
    /// </summary>
    private bool finalizing, allowClose;

    public TerminalWindow(DeckState state)
    {
        this.state = state;
        Title = "Deck";
        Width = 1180; Height = 760; MinWidth = 400; MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        BuildLayout();
        // SettingsWritten is a static event, so the handler hops to this window's dispatcher
        // before touching fields. It is removed on Closed so the static event no longer holds the
        // window or posts to it.
        Action<DeckSettings, DeckSettings> written = delegate (DeckSettings _, DeckSettings after)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ready || closing) return;
                settings = after;
                Send(new { type = "settingsUpdated", settings });
            }));
        };
        DeckState.SettingsWritten += written;
        // The window handle exists only from SourceInitialized on. It is needed both for the
        // message hook and for NativeFrame in ApplyTheme.
        SourceInitialized += delegate
        {
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(SettingChanged);
            ApplyTheme();
        };
        Loaded += InitializeBrowser;
        InitializePersistence();
        // closing is set first so that late callbacks stop early, and ready is cleared so Send
        // becomes a no-op. Panes are disposed before the browser, and ReleasePersistence runs
        // last. The settings window closes only when no other TerminalWindow is still visible.
        Closed += delegate
        {
            closing = true; DeckState.SettingsWritten -= written;
            ready = false; ClosePanes();
            browser.Dispose(); ReleasePersistence();
            if (Application.Current is { } app &&
                !app.Windows.OfType<TerminalWindow>().Any(w => w != this && w.IsVisible))
                DeckSettingsWindow.Current?.Close();
        };
    }

    /// <summary>
    /// Runs as an async void Loaded handler, so every exception is caught here. The user data
    /// folder is "Deck Terminal\WebView2" under local data when that folder exists, and otherwise
    /// "Deck\WebView2". Each await is followed by a closing check because the window can close
    /// while initialization is pending.
    /// </summary>
    private async void InitializeBrowser(object? sender, RoutedEventArgs? args)
    {
        try
        {
            var dataFolder = AppInfo.LocalDataFolder;
            var folder = Path.Combine(dataFolder, "Deck Terminal", "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null,
                Directory.Exists(folder) ? folder : Path.Combine(dataFolder, "Deck", "WebView2"));
            if (closing) return;
            await browser.EnsureCoreWebView2Async(environment);
            if (closing) return;
            var core = browser.CoreWebView2;
            // Turns off browser shortcuts, default context menus, dev tools, host objects, the
            // status bar and zoom controls, so that only the page's own behaviour remains.
            core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Auto;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            // With the Deny access kind, documents from other origins cannot load these files.
            core.SetVirtualHostNameToFolderMapping(
                Host,
                Path.Combine(AppContext.BaseDirectory, "UI"),
                CoreWebView2HostResourceAccessKind.Deny);
            // Marking the request handled stops the page from opening any new window.
            core.NewWindowRequested += delegate (object? _, CoreWebView2NewWindowRequestedEventArgs e)
            { e.Handled = true; };
            // Only the exact page URI may load. An allowed navigation, including a reload, clears
            // ready and closes every pane, because the new document starts empty and will send
            // "ready" again.
            core.NavigationStarting += delegate (object? _, CoreWebView2NavigationStartingEventArgs e)
            {
                e.Cancel = !string.Equals(e.Uri, Page, StringComparison.Ordinal);
                if (!e.Cancel) { ready = false; ClosePanes(); }
            };
            // Every subframe navigation is cancelled, so the page cannot embed other documents.
            core.FrameNavigationStarting += delegate (object? _, CoreWebView2NavigationStartingEventArgs e)
            { e.Cancel = true; };
            // Only a user-initiated clipboard read from the page is allowed; every other
            // permission request is denied.
            core.PermissionRequested += delegate (object? _, CoreWebView2PermissionRequestedEventArgs e)
            {
                e.State = e.Uri == Page && e.IsUserInitiated &&
                    e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead
                        ? CoreWebView2PermissionState.Allow
                        : CoreWebView2PermissionState.Deny;
            };
            core.WebMessageReceived += Receive;
            // Only a browser or renderer exit closes the window, after a message to the user;
            // other failure kinds are left alone.
            core.ProcessFailed += delegate (object? _, CoreWebView2ProcessFailedEventArgs e)
            {
                if (closing || e.ProcessFailedKind is not (CoreWebView2ProcessFailedKind.BrowserProcessExited
                    or CoreWebView2ProcessFailedKind.RenderProcessExited)) return;
                ready = false; ClosePanes();
                System.Windows.MessageBox.Show(this, Res.App_DisplayStopped,
                    Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            };
            // Registered before Navigate so the localized texts are present before the page's own
            // scripts run.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                WebTexts.Script(
                    CultureInfo.CurrentUICulture));
            if (closing) return;
            core.Navigate(Page);
        }
        catch (Exception error) when (!closing)
        {
            System.Windows.MessageBox.Show(this,
                string.Format(Res.App_CouldNotStartDisplay, error.Message),
                Title, MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
        catch (Exception) when (closing) { }
    }

    /// <summary>
    /// Messages from any source other than the page are ignored. id is declared outside the try so
    /// a failure after it has been read can be reported to that pane. Parsing allows nesting up to
    /// 256 levels deep.
    /// </summary>
    private void Receive(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (closing || args.Source != Page) return;
        string? id = null;
        try
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson,
                new JsonDocumentOptions { MaxDepth = 256 });
            var message = document.RootElement;
            if (message.ValueKind != JsonValueKind.Object) return;
            var type = message.GetProperty("type").GetString();
            // Handled once per document: a repeated "ready" is ignored. It triggers the "init"
            // message and then the current theme.
            if (type == "ready")
            {
                if (ready) return;
                ready = true; InitializeWorkspace();
                Send(new { type = "theme", theme = dark ? "dark" : "light" });
                return;
            }
            // Apart from "ready", messages are ignored until the page is ready.
            if (!ready) return;
            if (type == "openSettings") { ShowSettings(); return; }
            if (type == "workspaces") { ShowWorkspaces(message); return; }
            // Page-wide messages are handled there; a false result means the message must name a
            // pane.
            if (HandleWorkspaceMessage(type ?? "", message)) return;
            id = message.GetProperty("id").GetString();
            // The id must be non-blank and at most 128 characters long; any other id drops the
            // message silently.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 128) return;
            // A start is dropped if the id already has a pane or a start pending. The element is
            // cloned because the JsonDocument is disposed when this method returns, while
            // PrepareStart is still running.
            if (type == "start" && !panes.ContainsKey(id) && !pendingStarts.ContainsKey(id))
                _ = PrepareStart(id, message.Clone());
            else if (type == "start") return;
            else if (type == "close") ClosePane(id);
            else if (panes.TryGetValue(id, out var pane))
            {
                // Unknown message types and messages for ids without a pane are ignored.
                switch (type)
                {
                    case "input": pane.Write(message.GetProperty("data").GetString() ?? ""); break;
                    case "resize":
                        pane.Resize(
                            Dimension(message, "cols"),
                            Dimension(message, "rows")); break;
                    case "ack": pane.Acknowledge(); break;
                }
            }
        }
        catch (Exception error)
        {
            if (id != null) Send(new { type = "error", id, message = error.Message });
        }
    }

    /// <summary>
    /// Clamps the requested size to 1 through 1000, so 0 becomes 1 and 5000 becomes 1000. A missing
    /// or non-integer value throws.
    /// </summary>
    private static int Dimension(JsonElement message, string key) =>
        Math.Clamp(message.GetProperty(key).GetInt32(), 1, 1000);

    /// <summary>
    /// Called by PrepareStart once any asynchronous preparation is done. A paneKey that is not a
    /// GUID throws before anything is registered. The directory is the requested one if it is
    /// non-empty, otherwise the profile's folder, and in both cases it passes through
    /// CheckedFolder. Permission bypass comes from the profile's settings.
    /// </summary>
    private void Start(string id, JsonElement message)
    {
        var profile = message.GetProperty("profile").GetString() ?? "";
        string paneKey = Guid.Parse(message.GetProperty("paneKey").GetString() ?? "").ToString();
        var directory = DeckSettings.CheckedFolder(
            Text(message, "directory") is { Length: > 0 } requested ? requested : settings.FolderFor(profile));
        var bypass = settings.Profiles.TryGetValue(profile, out var chosen) && chosen.BypassPermissions;
        LaunchCommand launch = Profiles.Resolve(profile, message, directory, bypass);
        var cols = Dimension(message, "cols");
        var rows = Dimension(message, "rows");
        var pane = new PaneConnection();

        // Drops any identity cached for this paneKey, so a session from an earlier pane is not
        // written back before the new pane reports its own.
        identities.Remove(paneKey);
        // The pane is registered before it starts so that its callbacks and ClosePane can find it.
        // On failure, the catch removes it again and rethrows to PrepareStart.
        panes.Add(id, pane);
        var info = new PaneInfo(paneKey, profile, directory, launch.SessionId, launch.SessionName, DateTime.UtcNow);
        paneInfo[id] = info;
        try
        {
            pane.Start(
                launch, directory, cols, rows, Dispatcher,
                data => Send(new { type = "output", id, data }),
                code => { Send(new { type = "exit", id, code }); ClosePane(id); });
            // Does nothing when the launch carried no session id.
            CacheIdentity(info);
            Send(new
            {
                type = "started",
                id,
                directory,
                sessionId = info.SessionId,
                sessionName = info.Name,
                newChat = profile == "chatgpt-new" && info.SessionId == null
            });
        }
        catch { ClosePane(id); throw; }
    }

    /// <summary>
    /// Posts are silently dropped before the page is ready or while closing. Every message is
    /// serialized with DeckSettings.Json options.
    /// </summary>
    private void Send(object message)
    {
        if (!ready || closing) return;
        browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message, DeckSettings.Json));
    }

    /// <summary>
    /// Safe to repeat: an id with nothing registered changes nothing. Cancelling the pending start
    /// makes PrepareStart stop before it calls Start.
    /// </summary>
    private void ClosePane(string id)
    {
        nextLookup.Remove(id);
        if (pendingStarts.Remove(id, out var pending)) pending.Cancel();
        pendingCodex.Remove(id); paneInfo.Remove(id);
        if (panes.Remove(id, out var pane)) pane.Dispose();
    }

    private void ClosePanes()
    {
        nextLookup.Clear();
        foreach (var pending in pendingStarts.Values) pending.Cancel();
        pendingStarts.Clear(); pendingCodex.Clear(); paneInfo.Clear();
        foreach (var pane in panes.Values) pane.Dispose();
        panes.Clear();
    }

    /// <summary>
    /// WM_SETTINGCHANGE and WM_THEMECHANGED trigger a theme refresh. The hook returns zero and
    /// leaves handled false, so the window still processes these messages normally.
    /// </summary>
    private IntPtr SettingChanged(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message is 0x001a or 0x031a) ApplyTheme();
        return IntPtr.Zero;
    }

    /// <summary>
    /// The app theme comes from AppInfo.TestDark when that is set, and otherwise from
    /// AppsUseLightTheme. The window icon follows SystemUsesLightTheme instead and is reloaded only
    /// when that value changes. The theme message is dropped before the page is ready, which is why
    /// the "ready" handler sends it too.
    /// </summary>
    private void ApplyTheme()
    {
        dark = AppInfo.TestDark ?? LightThemeOff("AppsUseLightTheme");
        var darkShell = LightThemeOff("SystemUsesLightTheme");
        if (darkWindowIcon != darkShell)
        {
            var variant = darkShell ? "dark" : "light";
            Icon = BitmapFrame.Create(new Uri(
                "pack://application:,,,/Deck;component/assets/icons/belsarel-deck/kit4/deck-" + variant + ".ico"));
            darkWindowIcon = darkShell;
        }
        bar!.Icon = Icon;
        if (Application.Current is { } app) DeckLook.Apply(app.Resources, dark);
        DeckSettingsWindow.Current?.ThemeChanged(dark);

        browser.DefaultBackgroundColor = System.Drawing.Color.Transparent;
        NativeFrame.Apply(new WindowInteropHelper(this).Handle, dark, SystemParameters.HighContrast);
        Send(new { type = "theme", theme = dark ? "dark" : "light" });
    }

    /// <summary>
    /// A missing value defaults to 1, so only an integer 0 counts as dark. A value of any other
    /// type counts as light.
    /// </summary>
    private static bool LightThemeOff(string value) =>
        Registry.GetValue(Personalize, value, 1) is int setting && setting == 0;

    /// <summary>
    /// Returns null when the key is missing or its value is not a string, so a number or an
    /// explicit null both give null.
    /// </summary>
    private static string? Text(JsonElement message, string key)
    {
        if (!message.TryGetProperty(key, out var element) ||
            element.ValueKind != JsonValueKind.String)
            return null;
        return element.GetString();
    }

    internal void ShowSettings(SettingsSection? section = null)
    {
        if (closing) return;
        DeckSettingsWindow.ShowSingle(section, dark);
    }

    /// <summary>
    /// Cancels any fetch in flight and forgets the listed links, so open requests from an abandoned
    /// picker fail.
    /// </summary>
    private void ResetCloudPicker()
    {
        cloudListing?.Cancel(); cloudListing = null;
        cloudRequestId = cloudNext = null; cloudLinks.Clear();
    }

    /// <summary>
    /// requestId must be a GUID in "D" format. An empty cursor starts a new listing and resets the
    /// picker. Any other cursor is a continuation, accepted only for the same request, with the
    /// cursor last returned, and when no fetch is in flight.
    /// </summary>
    private async Task ListCloudSessions(string? requestId, string? cursor)
    {
        if (!Guid.TryParseExact(requestId, "D", out _)) return;
        if (string.IsNullOrEmpty(cursor))
        {
            ResetCloudPicker(); cloudRequestId = requestId;
            cursor = null;
        }
        else if (requestId != cloudRequestId || cursor != cloudNext || cloudListing != null)
        {
            return;
        }
        // The fetch is cancelled either when the picker is reset or when the window's lifetime
        // ends.
        using var listing = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        cloudListing = listing;
        try
        {
            var page = await Task.Run(() => CodexCloud.ListAsync(cursor, listing.Token),
                listing.Token);
            // A reset during the await discards this page.
            if (listing.IsCancellationRequested) return;
            foreach (var item in page.Sessions) cloudLinks[item.Id] = item.Url;
            // A service that returns the same cursor it was given would loop forever, so paging
            // stops instead: cursor "abc" returning NextCursor "abc" leaves cloudNext null.
            cloudNext = page.NextCursor == cursor ? null : page.NextCursor;
            Send(new { type = "cloudSessionList", requestId, sessions = page.Sessions, nextCursor = cloudNext });
        }
        catch (OperationCanceledException) when (listing.IsCancellationRequested) { }
        catch (Exception error)
        {
            // A failure still sends an empty list, with the current cursor, so the page can show
            // the message and retry.
            if (!listing.IsCancellationRequested)
                Send(new
                {
                    type = "cloudSessionList", requestId, sessions = Array.Empty<CloudSession>(),
                    nextCursor = cloudNext, message = error.Message
                });
        }
        finally
        {
            // A reset may already have started a newer listing, so the field is cleared only when
            // it still holds this one.
            if (ReferenceEquals(listing, cloudListing)) cloudListing = null;
        }
    }

    /// <summary>
    /// Only an id listed under the current request is opened, through the shell. A result is always
    /// sent, with a null message on success. Any other id raises the refresh error, which is
    /// returned as that message.
    /// </summary>
    private void OpenCloudSession(string? requestId, string? id)
    {
        string? error = null;
        try
        {
            if (requestId is null || requestId != cloudRequestId || id is null ||
                !cloudLinks.TryGetValue(id, out var uri))
            {
                throw new IOException(Res.Error_CloudRefresh);
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            { FileName = uri.AbsoluteUri, UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception
            or InvalidOperationException) { error = exception.Message; }
        Send(new { type = "openCloudSessionResult", requestId, id, message = error });
    }

    private void InitializePersistence()
    {
        // The first tick stops the timer, so each burst of saves gives exactly one flush, and a
        // failed flush is reported to the page.
        saveTimer.Tick += delegate
        {
            saveTimer.Stop();
            try { state.Flush(); } catch (Exception error) { StorageError(error); }
        };
        // A Claude refresh starts only when the previous one has finished. Each pending ChatGPT
        // pane whose retry time has passed gets a lookup. The key list is copied before the loop
        // so later changes to pendingCodex do not affect it.
        metadataTimer.Tick += delegate
        {
            if (!finalizing && !closing && claudeRefresh.IsCompleted)
                claudeRefresh = RefreshClaudeMetadata();
            foreach (var id in pendingCodex.Keys.ToArray())
                if (DateTime.UtcNow >= nextLookup.GetValueOrDefault(id)) _ = ResolveCodexIdentity(id);
        };
        Closing += BeforeClose;
        // Settings are re-read from disk on each activation, and the serialized forms are compared
        // so the page gets an update only when something changed outside this window.
        Activated += delegate
        {
            if (!ready || finalizing) return;
            try
            {
                var current = DeckState.ReadSettings();
                if (JsonSerializer.Serialize(current, DeckSettings.Json) ==
                    JsonSerializer.Serialize(settings, DeckSettings.Json)) return;
                settings = current;
                Send(new { type = "settingsUpdated", settings });
            }
            catch (Exception error) { StorageError(error); }
        };
    }

    /// <summary>
    /// A failed settings read still sends "init", using the settings held until then, and follows
    /// it with a storage error. Metadata polling starts only here, once the page is ready.
    /// </summary>
    private void InitializeWorkspace()
    {
        string? settingsError = null;
        try { settings = DeckState.ReadSettings(); }
        catch (Exception error) { settingsError = error.Message; }
        Send(new { type = "init", settings, workspace = state.Layout });
        if (settingsError != null) Send(new { type = "storageError", message = settingsError });
        metadataTimer.Start();
    }

    /// <summary>
    /// Runs on Closed, after BeforeClose's final flush. Cancelling lifetime stops lookups and
    /// listings that are still running before the state is disposed.
    /// </summary>
    private void ReleasePersistence()
    {
        lifetime.Cancel(); metadataTimer.Stop();
        saveTimer.Stop(); state.Dispose();
    }

    /// <summary>
    /// The first close request is cancelled and replaced by this sequence, and further requests
    /// during it are cancelled and ignored. The page is made inert and asked for a snapshot, with
    /// up to two seconds each for the script and the reply. Failures and timeouts are swallowed.
    /// Claude resume panes without a session get one more refresh, then setting writes are awaited,
    /// the state is flushed and Close is posted again.
    /// </summary>
    private async void BeforeClose(object? sender, CancelEventArgs args)
    {
        if (allowClose) return;
        args.Cancel = true;
        if (finalizing) return;
        finalizing = true;
        try
        {
            if (ready)
            {
                closingSnapshot = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // If the page has no deckSnapshot function, the workspace is null;
                // HandleWorkspaceMessage then saves nothing but still completes the snapshot.
                await browser.CoreWebView2.ExecuteScriptAsync(
                    "document.body.inert = true; window.chrome.webview.postMessage({type:'closingWorkspace', workspace:window.deckSnapshot?.() ?? null})")
                    .WaitAsync(TimeSpan.FromSeconds(2));
                await closingSnapshot.Task.WaitAsync(TimeSpan.FromSeconds(2));
            }
        }
        catch (Exception) { }
        if (paneInfo.Values.Any(p => p.Profile == "claude-resume" && p.SessionId == null))
        {
            try
            {
                await claudeRefresh.WaitAsync(TimeSpan.FromSeconds(2));
                await RefreshClaudeMetadata().WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (TimeoutException) { }
        }
        // No timeout is needed here, because SaveSettingAfter catches every exception, so the
        // chain always completes without faulting.
        await settingWrites;
        try { state.Flush(); }
        catch (Exception error)
        {
            System.Windows.MessageBox.Show(
                this,
                string.Format(Res.App_CouldNotSave, error.Message),
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // allowClose makes the next Closing event return at once without being cancelled.
        allowClose = true;
        Dispatcher.BeginInvoke(new Action(Close));
    }

    /// <summary>
    /// Returns true for every message type handled here. False tells Receive to treat the message
    /// as a pane message that needs an id.
    /// </summary>
    private bool HandleWorkspaceMessage(string type, JsonElement message)
    {
        switch (type)
        {
            // Anything that is not a JSON object, such as null, is not saved. A closing snapshot
            // completes the wait even when the save failed, so BeforeClose does not sit out its
            // timeout.
            case "closingWorkspace":
            case "saveWorkspace":
                try
                {
                    var workspace = JsonNode.Parse(message.GetProperty("workspace").GetRawText(),
                        new JsonNodeOptions(), new JsonDocumentOptions { MaxDepth = 256 }) as JsonObject;
                    if (workspace != null) SaveLayout(workspace);
                }
                catch (Exception error) { StorageError(error); }
                if (type == "closingWorkspace") closingSnapshot?.TrySetResult();
                return true;
            case "saveSetting":
                // Each change waits for the one before it. The clone outlives the disposed
                // JsonDocument.
                settingWrites = SaveSettingAfter(settingWrites, message.Clone());
                return true;
            case "browseFolder":
                // The dialog is modal to this window. The initial folder is used only if it
                // exists, and the field name is echoed back so the page knows which input to fill.
                var dialog = new OpenFolderDialog
                {
                    Title = Res.Settings_ChooseFolderTitle,
                    Multiselect = false
                };
                var current = Text(message, "path");
                if (!string.IsNullOrEmpty(current) && Directory.Exists(current))
                    dialog.InitialDirectory = current;
                if (dialog.ShowDialog(this) == true)
                    Send(new
                    {
                        type = "folderChosen",
                        field = Text(message, "field"),
                        path = dialog.FolderName
                    });
                return true;
            case "listSessions":
                // Runs in the background, and the requestId is echoed so the page can match the
                // reply to its request.
                _ = ListSessions(Text(message, "profile") ?? "",
                    Text(message, "requestId") ?? "",
                    Text(message, "directory"));
                return true;
            case "listCloudSessions":
                _ = ListCloudSessions(Text(message, "requestId"),
                    Text(message, "cursor"));
                return true;
            case "cancelCloudSessions":
                // Only the picker currently listing can be cancelled; a stale requestId is
                // ignored.
                if (Text(message, "requestId") == cloudRequestId) ResetCloudPicker();
                return true;
            case "openCloudSession":
                OpenCloudSession(Text(message, "requestId"), Text(message, "id"));
                return true;
            // The page reports a full session id for a ChatGPT pane. It is accepted only when the
            // paneKey matches the pane's current info, the profile starts with "chatgpt-" and the
            // id parses as a "D" GUID, which Guid.ToString then rewrites in lowercase. Any pending
            // prefix lookup for the pane is then dropped.
            case "identity":
                var paneId = Text(message, "id") ?? "";
                if (paneInfo.TryGetValue(paneId, out var known) && known.Key == Text(message, "paneKey") &&
                    known.Profile.StartsWith("chatgpt-", StringComparison.Ordinal) &&
                    Guid.TryParseExact(Text(message, "sessionId"), "D", out var sessionGuid))
                {
                    pendingCodex.Remove(paneId);
                    nextLookup.Remove(paneId);
                    var resolved = known with { SessionId = sessionGuid.ToString(),
                        Name = Text(message, "sessionName") };
                    paneInfo[paneId] = resolved;
                    CacheIdentity(resolved);
                }
                return true;
            // The page knows only part of the session id. The prefix is recorded as pending, the
            // cached identity is dropped and the layout is saved again, so the saved leaf carries
            // the prefix rather than an old id. A lookup starts at once unless a retry time is
            // still pending.
            case "resolveIdentity":
                var unresolvedId = Text(message, "id") ?? "";
                var prefix = Text(message, "prefix") ?? "";
                if (paneInfo.TryGetValue(unresolvedId, out var unresolved) && unresolved.Key == Text(message, "paneKey") &&
                    unresolved.Profile.StartsWith("chatgpt-", StringComparison.Ordinal) && ValidPrefix(prefix))
                {
                    pendingCodex[unresolvedId] = (prefix, Text(message, "sessionName"));
                    identities.Remove(unresolved.Key);
                    if (state.Layout is { } layout) SaveLayout(layout);
                    if (DateTime.UtcNow >= nextLookup.GetValueOrDefault(unresolvedId)) _ = ResolveCodexIdentity(unresolvedId);
                }
                return true;
            case "copy": ClipboardAction(null, Text(message, "text")); return true;
            // Pastes only into a pane that exists; the clipboard text is then sent back to that
            // pane as "pasteText".
            case "paste":
                if (Text(message, "id") is { } pasteId && panes.ContainsKey(pasteId))
                    _ = ClipboardAction(pasteId, null);
                return true;
        }
        return false;
    }

    /// <summary>
    /// Waits for the previous write and then saves on the thread pool, replacing the held settings
    /// with the saved result. Both outcomes echo the requestId. Every error is caught, so the chain
    /// keeps going after a failure.
    /// </summary>
    private async Task SaveSettingAfter(Task previous, JsonElement change)
    {
        var requestId = Text(change, "requestId");
        try
        {
            await previous;
            settings = await Task.Run(() => DeckState.SaveSetting(
                Text(change, "field"), Text(change, "profile"),
                change.GetProperty("value")));
            Send(new { type = "settingsSaved", requestId, settings });
        }
        catch (Exception error)
        {
            Send(new { type = "settingsError", requestId, message = error.Message });
        }
    }

    /// <summary>
    /// Walks workspaces, then tabs, then each tab's root. Split nodes recurse into "first" and
    /// "second", and leaves are matched by paneKey. A pending ChatGPT pane gets an empty sessionId
    /// plus its prefix and name. A cached identity with the same profile gets its sessionId, drops
    /// any prefix and keeps a non-blank name. The state is then updated and the debounce timer
    /// started.
    /// </summary>
    private void SaveLayout(JsonObject layout)
    {
        var kept = new HashSet<string>();
        // Re-keys pending lookups from pane id to paneKey, because layout leaves carry only
        // paneKey.
        var unresolved = pendingCodex.Where(p => paneInfo.ContainsKey(p.Key))
            .ToDictionary(p => paneInfo[p.Key].Key, p => p.Value);
        if (layout["workspaces"] is JsonArray workspaces)
            foreach (var workspace in workspaces)
                if (workspace?["tabs"] is JsonArray tabs)
                    foreach (var tab in tabs) Normalize(tab?["root"]);

        void Normalize(JsonNode? node)
        {
            if (node is not JsonObject leaf) return;
            if (leaf["kind"]?.GetValue<string>() == "split")
            {
                Normalize(leaf["first"]); Normalize(leaf["second"]); return;
            }
            var key = leaf["paneKey"]?.GetValue<string>();
            if (key == null) return;
            kept.Add(key);
            if (unresolved.TryGetValue(key, out var pending))
            {
                leaf["sessionId"] = "";
                leaf["sessionPrefix"] = pending.Prefix;
                leaf["sessionName"] = pending.Name ?? "";
                return;
            }
            // A profile mismatch leaves the leaf untouched, so a pane relaunched under another
            // profile with the same key does not inherit the old session.
            if (!identities.TryGetValue(key, out var info) ||
                info.Profile != leaf["profile"]?.GetValue<string>()) return;
            leaf["sessionId"] = info.SessionId;
            leaf.Remove("sessionPrefix");
            if (!string.IsNullOrWhiteSpace(info.Name)) leaf["sessionName"] = info.Name;
        }
        // Identities whose paneKey no longer appears in the layout are forgotten.
        foreach (var key in identities.Keys.Where(k => !kept.Contains(k)).ToArray()) identities.Remove(key);
        state.SetLayout(layout);
        if (!saveTimer.IsEnabled) saveTimer.Start();
    }

    /// <summary>
    /// Saving the layout right away writes the new identity into the leaf and schedules a flush.
    /// </summary>
    private void CacheIdentity(PaneInfo info)
    {
        if (string.IsNullOrEmpty(info.SessionId)) return;
        identities[info.Key] = info;
        if (state.Layout is { } layout) SaveLayout(layout);
    }

    /// <summary>
    /// Waits for pending setting writes so FolderFor sees the latest folders. An unknown profile
    /// raises the choose-assistant error, which returns to the page as an empty list with a
    /// message.
    /// </summary>
    private async Task ListSessions(string profile, string requestId, string? requestedDirectory)
    {
        try
        {
            await settingWrites;
            var folder = DeckSettings.CheckedFolder(
                string.IsNullOrWhiteSpace(requestedDirectory) ? settings.FolderFor(profile) : requestedDirectory);
            IReadOnlyList<SessionChoice> sessions = profile switch
            {
                "claude-resume" or "claude-new" =>
                    await Task.Run(() => ClaudeSessions.List(folder), lifetime.Token),
                "chatgpt-resume" or "chatgpt-new" =>
                    await Task.Run(() => ChatGptSessions.ListAsync(folder, lifetime.Token),
                        lifetime.Token),
                _ => throw new ArgumentException(Res.Error_ChooseAssistant)
            };
            Send(new { type = "sessionList", profile, requestId, directory = folder, sessions });
        }
        catch (Exception error) when (!closing)
        {
            Send(new
            {
                type = "sessionList",
                profile,
                requestId,
                sessions = Array.Empty<SessionChoice>(),
                message = error.Message
            });
        }
        catch (Exception) when (closing) { }
    }

    /// <summary>
    /// Accepts 20 to 35 characters, each a hex digit or a dash. A full 36-character GUID is
    /// rejected, while "0123456789abcdef0123", with 20 characters, is accepted.
    /// </summary>
    private static bool ValidPrefix(string prefix) =>
        prefix.Length is >= 20 and < 36 && prefix.All(ch => Uri.IsHexDigit(ch) || ch == '-');

    /// <summary>
    /// Registers its cancellation source at once so a close can abort it. For a ChatGPT start with
    /// a valid prefix, the session list must contain exactly one case-insensitive prefix match,
    /// which becomes sessionId; Take(2) is enough to tell one match from several. For an untouched
    /// new chat, a saved id that is no longer listed is removed, so a fresh chat starts.
    /// </summary>
    private async Task PrepareStart(string id, JsonElement request)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        pendingStarts[id] = cancellation;
        try
        {
            await settingWrites; cancellation.Token.ThrowIfCancellationRequested();
            var profile = Text(request, "profile") ?? "";
            var prefix = Text(request, "sessionPrefix") ?? "";
            var savedId = Text(request, "sessionId");
            bool untouchedChat = profile == "chatgpt-new" && savedId != null &&
                request.TryGetProperty("untouchedChat", out var untouched) &&
                untouched.ValueKind == JsonValueKind.True;
            if (profile.StartsWith("chatgpt-", StringComparison.Ordinal) &&
                (ValidPrefix(prefix) || untouchedChat))
            {
                var directory = DeckSettings.CheckedFolder(
                    Text(request, "directory") is { Length: > 0 } requested ? requested : settings.FolderFor(profile));
                var sessions = await Task.Run(() => ChatGptSessions.ListAsync(directory, cancellation.Token), cancellation.Token);
                var mutable = JsonNode.Parse(request.GetRawText())!.AsObject();
                if (ValidPrefix(prefix))
                {
                    var matches = sessions.Where(s => s.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
                    if (matches.Length != 1) throw new IOException(Res.Error_CodexThreadNotFound);
                    mutable["sessionId"] = matches[0].Id;
                }
                else if (!sessions.Any(s => string.Equals(savedId, s.Id, StringComparison.OrdinalIgnoreCase)))
                { mutable.Remove("sessionId"); }
                request = JsonSerializer.SerializeToElement(mutable, DeckSettings.Json);
            }
            // Checked again after the awaits, because the pane may have been closed while the
            // sessions were being listed.
            cancellation.Token.ThrowIfCancellationRequested();
            Start(id, request);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception error) { Send(new { type = "error", id, message = error.Message }); }
        // A newer start for the same id may hold the entry by now; only this start's own is removed.
        finally { if (pendingStarts.GetValueOrDefault(id) == cancellation) pendingStarts.Remove(id); }
    }

    /// <summary>
    /// Runs only for a pane with both info and a pending prefix, and only when no lookup for it is
    /// in flight. After listing, the pane must still exist with the same prefix pending. A match
    /// needs exactly one session; otherwise the lookup is retried ten seconds later. The name the
    /// page supplied takes precedence over the listed one.
    /// </summary>
    private async Task ResolveCodexIdentity(string id)
    {
        if (!paneInfo.TryGetValue(id, out var info) || !pendingCodex.TryGetValue(id, out var pending) ||
            !lookingUp.Add(id)) return;
        var prefix = pending.Prefix;
        try
        {
            var sessions = await Task.Run(() => ChatGptSessions.ListAsync(info.Directory, lifetime.Token), lifetime.Token);
            if (!paneInfo.TryGetValue(id, out var current) || !pendingCodex.TryGetValue(id, out var currentPending) ||
                currentPending.Prefix != prefix) return;
            var matches = sessions.Where(s => s.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            if (matches.Length != 1) return;
            var resolved = current with { SessionId = matches[0].Id, Name = currentPending.Name ?? matches[0].Name };
            paneInfo[id] = resolved; pendingCodex.Remove(id); CacheIdentity(resolved);
            Send(new { type = "metadata", id, sessionId = resolved.SessionId, sessionName = resolved.Name });
        }
        catch (Exception error) when (!closing) { StorageError(error); }
        catch (Exception) when (closing) { return; }
        finally
        {
            lookingUp.Remove(id);
            // A pane that is still pending waits ten seconds before the next timer tick may try
            // again; a resolved or closed pane loses its retry entry.
            if (pendingCodex.ContainsKey(id)) nextLookup[id] = DateTime.UtcNow.AddSeconds(10);
            else nextLookup.Remove(id);
        }
    }

    /// <summary>
    /// Snapshots every "claude-" pane with a running process and asks for the session that process
    /// is using. A claude-resume pane without a session takes one only once a conversation exists
    /// for it. IO, access and cancellation errors end this round quietly, and the next tick tries
    /// again.
    /// </summary>
    private async Task RefreshClaudeMetadata()
    {
        try
        {
            var targets = paneInfo.Where(entry => entry.Value.Profile.StartsWith("claude-", StringComparison.Ordinal))
                .Select(entry => (entry.Key, entry.Value, processId: panes[entry.Key].ProcessId)).ToArray();
            foreach (var (id, info, processId) in targets)
            {
                if (processId is not { } pid) continue;
                var updated = await Task.Run(() =>
                {
                    var active = ClaudeSessions.GetActive(pid, info.Started);
                    var sessionId = active?.Id ?? info.SessionId;
                    var directory = active?.Directory ?? info.Directory;
                    if (info.Profile == "claude-resume" && info.SessionId == null &&
                        (sessionId == null || !ClaudeSessions.HasConversation(directory, sessionId)))
                        return info;
                    return info with
                    {
                        SessionId = sessionId,
                        Directory = directory,
                        Name = active?.Name ?? (sessionId is null ? null : ClaudeSessions.GetName(directory, sessionId))
                    };
                }, lifetime.Token);
                // Record equality checks that the pane was not changed or closed during the
                // lookup. An update is applied and sent only when it actually differs.
                if (!closing && paneInfo.TryGetValue(id, out var current) && current == info && updated != info)
                {
                    paneInfo[id] = updated; CacheIdentity(updated);
                    Send(new
                    {
                        type = "metadata",
                        id,
                        directory = updated.Directory,
                        sessionId = updated.SessionId,
                        sessionName = updated.Name
                    });
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException) { }
    }

    /// <summary>
    /// The clipboard can be busy, which raises ExternalException. The filter allows three retries
    /// 40 ms apart: attempts 0, 1 and 2 pass it, so a fourth failure reaches the general handler
    /// and is reported. Closing stops the retries.
    /// </summary>
    private async Task ClipboardAction(string? target, string? text)
    {
        var attempt = 0;
        while (!closing)
        {
            try
            {
                if (target == null)
                {
                    // Copying empty or missing text changes nothing.
                    if (!string.IsNullOrEmpty(text)) System.Windows.Clipboard.SetText(text);
                }
                else if (panes.ContainsKey(target))
                    Send(new
                    {
                        type = "pasteText", id = target,
                        text = System.Windows.Clipboard.GetText()
                    });
                break;
            }
            catch (ExternalException) when (attempt++ < 3) { await Task.Delay(40); }
            catch (Exception error) { StorageError(error); break; }
        }
    }

    /// <summary>
    /// Besides storage failures, clipboard and session lookup errors also reach the page through
    /// this message.
    /// </summary>
    private void StorageError(Exception error) =>
        Send(new { type = "storageError", message = error.Message });
}
