using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace Deck.Foundation;

/// <summary>
/// The settings window's content: a sidebar with the small icon, the app's name and version over the
/// list of sections, and the coffee link and a Close button at its foot; beside it, the selected
/// section's page in a scroller. Each page is built anew each time it is shown.
///
/// Its colours are SettingsPalette's, for the theme Fluent shows, and the accent keys that
/// DeckLook.ApplyPanelAccent sets on it.
/// </summary>
public sealed class SettingsPanel : Grid
{
    /// <summary>
    /// Fluent's primary text brush, held by resource reference: it changes with the theme, and the
    /// palette is painted again for the new one.
    /// </summary>
    private static readonly DependencyProperty ThemeTextProperty = DependencyProperty.Register(
        "ThemeText", typeof(Brush), typeof(SettingsPanel),
        new PropertyMetadata(null, (panel, _) => ((SettingsPanel)panel).Paint()));

    private readonly IReadOnlyList<SettingsPage> _pages;
    private readonly Border _side;
    private readonly Border _host = new() { Padding = new(32, 24, 32, 32) };
    private readonly ScrollViewer _scroller;

    /// <summary>
    /// The list of sections, one entry (glyph and title) per page, in the pages' order.
    /// </summary>
    public ListBox Sections { get; }

    /// <summary>
    /// Raised by the Close button at the sidebar's foot.
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>
    /// The sidebar's laid-out width; 0 before the first layout.
    /// </summary>
    public double SidebarActualWidth => _side.ActualWidth;

    public SettingsPanel(IReadOnlyList<SettingsPage> pages, string closeText, FrameworkElement coffee,
        ImageSource icon, string appName, string version)
    {
        _pages = pages;
        Paint();
        SetResourceReference(ThemeTextProperty, "TextFillColorPrimaryBrush");
        SetResourceReference(BackgroundProperty, "SetPage");
        SetResourceReference(TextElement.ForegroundProperty, "SetText");

        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var image = new Image { Source = icon, Width = 16, Height = 16, Margin = new(6, 0, 8, 0) };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        var versionText = SettingsParts.Sub(version);
        versionText.Margin = new(6, 0, 0, 0);
        versionText.VerticalAlignment = VerticalAlignment.Center;
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 16) };
        header.Children.Add(image);
        header.Children.Add(new TextBlock { Text = appName, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(versionText);
        DockPanel.SetDock(header, Dock.Top);

        var close = new Button { Content = closeText, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new(0, 8, 0, 0) };
        close.Click += (_, _) => CloseRequested?.Invoke();
        coffee.Margin = new(10, 0, 0, 4);
        var foot = new StackPanel { Children = { coffee, close } };
        DockPanel.SetDock(foot, Dock.Bottom);

        Sections = new ListBox { Background = Brushes.Transparent, BorderThickness = new(0) };
        ScrollViewer.SetHorizontalScrollBarVisibility(Sections, ScrollBarVisibility.Disabled);
        var entry = Entry();
        foreach (var page in pages)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new TextBlock { Text = page.Glyph, Style = Ui.IconStyle, FontSize = 16, Width = 28 });
            content.Children.Add(new TextBlock { Text = page.Title, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis });
            var item = new ListBoxItem { Content = content, Style = entry };
            AutomationProperties.SetName(item, page.Title);
            Sections.Items.Add(item);
        }
        Sections.SelectionChanged += (_, _) => Show();

        _side = new Border
        {
            MinWidth = 200,
            MaxWidth = 280,
            BorderThickness = new(0, 0, 1, 0),
            Padding = new(12, 16, 12, 12),
            Child = new DockPanel { Children = { header, foot, Sections } },
        };
        _side.SetResourceReference(Border.BackgroundProperty, "SetSide");
        _side.SetResourceReference(Border.BorderBrushProperty, "SetLine");
        Children.Add(_side);

        _scroller = Ui.Scrolling(_host);
        SetColumn(_scroller, 1);
        Children.Add(_scroller);
    }

    /// <summary>
    /// Selects the section with this id, which shows its page. An unknown id changes nothing.
    /// </summary>
    public void Select(string id)
    {
        for (var index = 0; index < _pages.Count; index++)
        {
            if (_pages[index].Id == id)
            {
                Sections.SelectedIndex = index;
                return;
            }
        }
    }

    /// <summary>
    /// Puts the keyboard on the selected section, or on the list when none is selected, so the
    /// arrow keys move between sections.
    /// </summary>
    public void FocusSections() => ((Sections.SelectedItem as UIElement) ?? Sections).Focus();

    /// <summary>
    /// Shows the selected section's page, built for this showing, from the top.
    /// </summary>
    private void Show()
    {
        if (Sections.SelectedIndex < 0)
        {
            return;
        }
        _host.Child = _pages[Sections.SelectedIndex].Build();
        _scroller.ScrollToTop();
    }

    /// <summary>
    /// Writes the palette's brushes into the panel's resources. Fluent's text is light in its dark
    /// theme; without Fluent's brush the panel is light.
    /// </summary>
    private void Paint()
    {
        var dark = GetValue(ThemeTextProperty) is SolidColorBrush { Color: var text } && text.R + text.G + text.B > 3 * 128;
        foreach (var key in SettingsPalette.Keys)
        {
            var brush = new SolidColorBrush(SettingsPalette.ColourOf(key, dark));
            brush.Freeze();
            Resources[key] = brush;
        }
    }

    /// <summary>
    /// A section's entry: a rounded background on hover, the selection colour and a short accent
    /// mark at the left when selected, the accent for its glyph and title.
    /// </summary>
    private static Style Entry() => (Style)XamlReader.Parse("""
        <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
               xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ListBoxItem">
          <Setter Property="Foreground" Value="{DynamicResource SetText}" />
          <Setter Property="Padding" Value="10,7" />
          <Setter Property="Margin" Value="0,1" />
          <Setter Property="Template"><Setter.Value>
            <ControlTemplate TargetType="ListBoxItem">
              <Grid>
                <Border x:Name="Back" Background="Transparent" CornerRadius="4" Padding="{TemplateBinding Padding}">
                  <ContentPresenter VerticalAlignment="Center" />
                </Border>
                <Border x:Name="Mark" Width="3" Height="16" CornerRadius="1.5" HorizontalAlignment="Left"
                        Background="{DynamicResource SetAccent}" Visibility="Hidden" />
              </Grid>
              <ControlTemplate.Triggers>
                <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Back" Property="Background" Value="{DynamicResource SetHover}" /></Trigger>
                <Trigger Property="IsSelected" Value="True">
                  <Setter TargetName="Back" Property="Background" Value="{DynamicResource SetSelected}" />
                  <Setter TargetName="Mark" Property="Visibility" Value="Visible" />
                  <Setter Property="Foreground" Value="{DynamicResource SetAccent}" />
                </Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>
          </Setter.Value></Setter>
        </Style>
        """);
}
