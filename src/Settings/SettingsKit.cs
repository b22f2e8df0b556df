/*
 * Thin helpers over SettingsParts for building settings pages. Page and Card adjust margins on
 * what SettingsParts returns, and Row can put an icon in front of a row's title. Switch and Choice
 * bind their controls two-way to a path on the DataContext. Row and SwitchRow return Grids, which
 * Card leaves unpadded.
 */
using System.Windows;
using System.Windows.Controls;

using Deck.Foundation;

namespace Deck.Settings;

internal static class SettingsKit
{
    /// Returns a settings page whose first group title sits flush at the top.
    public static StackPanel Page(string title, params UIElement[] content)
    {
        var page = SettingsParts.Page(content);
        if (page.Children.Count > 0 && page.Children[0] is TextBlock tb)
        {
            // Only a top margin of exactly 18 is cleared; any other margin on the first element is
            // kept.
            if (tb.Margin.Top == 18)
                tb.Margin = new(tb.Margin.Left, 0, tb.Margin.Right, tb.Margin.Bottom);
        }
        // The title is used only as the page's UI Automation name here, not as visible text.
        System.Windows.Automation.AutomationProperties.SetName(page, title);
        return page;
    }

    public static TextBlock Header(string text) => SettingsParts.GroupTitle(text, false);

    /// Pads plain rows vertically, then wraps them in a card.
    public static Border Card(params UIElement[] rows)
    {
        foreach (var element in rows)
        {
            // Elements that already have vertical margin keep it, as do Grids and panels holding a
            // Grid; only other elements with zero top and bottom margin get 8 above and below.
            if (element is FrameworkElement fe && fe.Margin.Top == 0 && fe.Margin.Bottom == 0
                && element is not Grid && !(element is Panel panel && panel.Children.OfType<Grid>().Any()))
            {
                fe.Margin = new(fe.Margin.Left, 8, fe.Margin.Right, 8);
            }
        }
        return SettingsParts.Card(rows);
    }

    public static Grid Row(string title, string? description = null, UIElement? control = null, string? glyph = null)
    {
        var row = SettingsParts.Row(title, description, control);
        if (glyph is not null)
        {
            // These casts rely on SettingsParts.Row placing a StackPanel first, with the title
            // TextBlock as that panel's first child; any other layout throws InvalidCastException.
            var textStack = (StackPanel)row.Children[0];
            var titleText = (TextBlock)textStack.Children[0];
            textStack.Children.RemoveAt(0);
            var titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock
            {
                Text = glyph,
                Style = Ui.IconStyle,
                FontSize = 16,
                Width = 28
            });
            titleRow.Children.Add(titleText);
            textStack.Children.Insert(0, titleRow);
            // The element after the title, such as the description, is indented 28 so it lines up
            // under the title text past the 28-wide glyph; its other margins are replaced.
            if (textStack.Children.Count > 1)
                ((FrameworkElement)textStack.Children[1]).Margin = new(28, 1, 0, 0);
        }
        return row;
    }

    public static Grid SwitchRow(string title, string path, string? description = null) =>
        Row(title, description, Switch(path));

    public static CheckBox Switch(string path)
    {
        var toggle = SettingsParts.Switch();
        toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
            new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay });
        return toggle;
    }

    public static ComboBox Choice<T>(string path, IEnumerable<(string Label, T Value)> items, double minWidth = 180)
    {
        var box = new ComboBox { MinWidth = minWidth };
        // Each item carries its value in Tag, so the bound SelectedValue is the T value rather
        // than the label; a bound value that matches no Tag leaves nothing selected.
        box.SelectedValuePath = "Tag";
        foreach (var (label, value) in items)
            box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        box.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty,
            new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay });
        return box;
    }

    public static TextBlock Footer(string text) => SettingsParts.Note(text);

    public static TextBlock Secondary(string text, double left = 0, double top = 2)
    {
        var note = SettingsParts.Sub(text);
        note.Margin = new(left, top, 0, 0);
        return note;
    }

    public static System.Windows.Controls.Button Button(string title, Action click) =>
        SettingsParts.Button(title, click);

    public static FrameworkElement Spacer() => new Border { Height = 18 };

    public static FrameworkElement RightAligned(FrameworkElement element)
    {
        element.HorizontalAlignment = HorizontalAlignment.Right;
        // Replaces any existing margin, leaving a 12 gap above the element.
        element.Margin = new(0, 12, 0, 0);
        return element;
    }

    public static StackPanel Buttons(params UIElement[] buttons)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var button in buttons)
        {
            // Null entries are skipped, and every button after the first gets an 8 left gap that
            // overwrites its own margin.
            if (button is null) continue;
            if (panel.Children.Count > 0 && button is FrameworkElement fe) fe.Margin = new(8, 0, 0, 0);
            panel.Children.Add(button);
        }
        return panel;
    }
}
