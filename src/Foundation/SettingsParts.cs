using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace Deck.Foundation;

/// <summary>
/// The building blocks of the settings panel's pages. Their colours are the panel's resource keys
/// (SettingsPalette's and the accent keys), so they follow the panel's theme.
/// </summary>
public static class SettingsParts
{
    /// <summary>
    /// A parsed template belongs to the thread that parsed it, so each thread keeps its own.
    /// </summary>
    [ThreadStatic] private static ControlTemplate? s_switch;

    /// <summary>
    /// A page: the blocks one under the other. The panel gives it its margins and its scroller.
    /// </summary>
    public static StackPanel Page(params UIElement[] content)
    {
        var page = new StackPanel();
        foreach (var block in content)
        {
            page.Children.Add(block);
        }

        return page;
    }

    /// <summary>
    /// A group's title over its card. The first on a page has no space above it; the others keep 18
    /// from the block before.
    /// </summary>
    public static TextBlock GroupTitle(string text, bool first) => new()
    {
        Text = text,
        FontSize = 14,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        Margin = new(2, first ? 0 : 18, 0, 8),
    };

    /// <summary>
    /// Rows on a rounded card. The rows bring their own spacing.
    /// </summary>
    public static Border Card(params UIElement[] rows)
    {
        var card = new Border
        {
            BorderThickness = new(1),
            CornerRadius = new(6),
            Padding = new(16, 4, 16, 4),
            Child = Page(rows),
        };
        card.SetResourceReference(Border.BackgroundProperty, "SetCard");
        card.SetResourceReference(Border.BorderBrushProperty, "SetLine");
        return card;
    }

    /// <summary>
    /// A setting: the title, and the description under it when there is one, at the left, and the
    /// control at the right. The first child is always the StackPanel of the texts, the title first.
    /// </summary>
    public static Grid Row(string title, string? description = null, UIElement? control = null)
    {
        var row = new Grid { Margin = new(0, 10, 0, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var titleText = new TextBlock { Text = title, FontSize = 14, TextWrapping = TextWrapping.Wrap };
        texts.Children.Add(titleText);
        if (description is not null)
        {
            var note = Sub(description);
            note.Margin = new(0, 1, 0, 0);
            texts.Children.Add(note);
        }
        row.Children.Add(texts);

        if (control is not null)
        {
            Grid.SetColumn(control, 1);
            if (control is FrameworkElement element)
            {
                element.VerticalAlignment = VerticalAlignment.Center;
                element.Margin = new(16, 0, 0, 0);
            }
            // Screen readers name the control by the row's title.
            AutomationProperties.SetLabeledBy(control, titleText);
            row.Children.Add(control);
        }

        return row;
    }

    /// <summary>
    /// An on/off switch: a CheckBox drawn as a track with a thumb, filled with the accent when on.
    /// </summary>
    public static CheckBox Switch() => new()
    {
        Template = s_switch ??= (ControlTemplate)XamlReader.Parse("""
            <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                             xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="CheckBox">
              <Grid Width="40" Height="20" Background="Transparent">
                <Border x:Name="Track" CornerRadius="10" BorderThickness="1" Background="Transparent"
                        BorderBrush="{DynamicResource SetSubtle}" />
                <Ellipse x:Name="Thumb" Width="12" Height="12" Margin="4,0" HorizontalAlignment="Left"
                         Fill="{DynamicResource SetSubtle}" />
              </Grid>
              <ControlTemplate.Triggers>
                <Trigger Property="IsChecked" Value="True">
                  <Setter TargetName="Track" Property="Background" Value="{DynamicResource SetAccent}" />
                  <Setter TargetName="Track" Property="BorderBrush" Value="{DynamicResource SetAccent}" />
                  <Setter TargetName="Thumb" Property="Fill" Value="{DynamicResource SetOnAccent}" />
                  <Setter TargetName="Thumb" Property="HorizontalAlignment" Value="Right" />
                </Trigger>
                <Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.4" /></Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>
            """),
        Cursor = Cursors.Hand,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// A note under a card.
    /// </summary>
    public static TextBlock Note(string text)
    {
        var note = Sub(text);
        note.Margin = new(2, 6, 0, 0);
        return note;
    }

    /// <summary>
    /// Secondary text: smaller and in the subtle colour.
    /// </summary>
    public static TextBlock Sub(string text)
    {
        var sub = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        sub.SetResourceReference(TextBlock.ForegroundProperty, "SetSubtle");
        return sub;
    }

    /// <summary>
    /// A button that runs the action when clicked.
    /// </summary>
    public static Button Button(string title, Action click)
    {
        var button = new Button { Content = title, MinWidth = 80 };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// An about page: the logo beside the name, the version and the tagline; then each section on a
    /// card of its own (named by its title); then the groups; then the footer.
    /// </summary>
    public static StackPanel About(ImageSource logo, string name, string version, string tagline,
        IReadOnlyList<UIElement> groups, IReadOnlyList<(string Title, UIElement Content)> sections,
        UIElement footer)
    {
        var image = new Image { Source = logo, Width = 64, Height = 64, Margin = new(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        DockPanel.SetDock(image, Dock.Left);

        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = name, FontSize = 24, FontWeight = FontWeights.SemiBold });
        words.Children.Add(Sub(version));
        words.Children.Add(new TextBlock { Text = tagline, TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0) });

        var page = new StackPanel();
        page.Children.Add(new DockPanel { Margin = new(2, 0, 0, 18), Children = { image, words } });
        foreach (var (title, content) in sections)
        {
            var card = Card(content);
            AutomationProperties.SetName(card, title);
            page.Children.Add(card);
        }
        foreach (var group in groups)
        {
            page.Children.Add(group);
        }
        page.Children.Add(footer);
        return page;
    }

    /// <summary>
    /// A titled group: its title over a card of the items.
    /// </summary>
    public static StackPanel Group(string title, IReadOnlyList<UIElement> items)
    {
        var group = new StackPanel();
        group.Children.Add(GroupTitle(title, false));
        group.Children.Add(Card([.. items]));
        return group;
    }

    /// <summary>
    /// A line holding one link in the accent colour; clicking it (or Enter on it) runs open. The
    /// tooltip, when given, shows where it goes.
    /// </summary>
    public static TextBlock LinkLine(string text, Action open, string? tooltip = null)
    {
        var link = new Hyperlink(new Run(text));
        link.SetResourceReference(TextElement.ForegroundProperty, "SetAccent");
        link.Click += (_, _) => open();
        return new TextBlock(link) { Margin = new(0, 8, 0, 8), ToolTip = tooltip };
    }
}
