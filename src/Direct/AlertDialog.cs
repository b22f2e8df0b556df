/*
 * Builds a small modeless dialog with a logo, a heading, wrapped text and a shaded row of buttons
 * along the bottom. Each button stores its own index and closes the window, and the Closed handler
 * then completes a task with the stored index. The stored index starts as the cancel index, so
 * closing without a button reports cancel. Present picks an owner when one is usable, shows the
 * dialog and returns that task, and BringToFront re-shows a dialog that is still open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Deck.Foundation;

namespace Deck.Direct;

/// A dialog with a message and a row of buttons.
public sealed class AlertDialog : Window
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Choice from running inline inside the
    /// Closed handler.
    /// </summary>
    private readonly TaskCompletionSource<int> _choice = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _result;

    public AlertDialog(string heading, string text, IReadOnlyList<string> buttons, int cancel, int defaultButton = 0, string? title = null)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = title ?? "Deck";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The default result, so closing the window any other way than a button reports the cancel
        // index.
        _result = cancel;

        var root = new Grid { Margin = new Thickness(24, 22, 24, 22) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        root.Children.Add(new Image
        {
            Source = AppIcons.Logo,
            Width = 52,
            Height = 52,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 18, 0)
        });

        var message = new StackPanel { MaxWidth = 420, MinWidth = 280 };
        message.Children.Add(new TextBlock
        {
            Text = heading,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        message.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        Grid.SetColumn(message, 1);
        root.Children.Add(message);

        var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        for (int i = 0; i < buttons.Count; i++)
        {
            // The for loop shares one i across iterations, so each handler captures its own copy.
            int index = i;
            var button = new Button
            {
                Content = buttons[i],
                MinWidth = 96,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = i == defaultButton,
                IsCancel = i == cancel,
            };
            // A default button that is also the cancel button keeps the plain style, as does any
            // button when the resource is not found.
            if (i == defaultButton && i != cancel && Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
            {
                button.Style = accent;
            }
            button.Click += (_, _) =>
            {
                _result = index;
                // CloseSafely skips Close once closing has begun, so a second quick click does
                // nothing.
                WindowClosing.CloseSafely(this);
            };
            bottom.Children.Add(button);
        }

        var buttonRow = new Border
        {
            Child = bottom,
            Padding = new Thickness(24, 16, 24, 16),
            Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)),
        };

        var panel = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(buttonRow, Dock.Bottom);
        panel.Children.Add(buttonRow);
        // The button row is docked first, so the scrolling body fills what is left and the buttons
        // stay in view.
        panel.Children.Add(Ui.Scrolling(root));
        Content = panel;

        Closed += (_, _) => _choice.TrySetResult(_result);
    }

    public Task<int> Choice => _choice.Task;

    /// Shows it modeless, focused, and returns the pressed button's index.
    public Task<int> Present(Window? owner = null)
    {
        // Owner gives null for a hidden or leaving window; the dialog then sits topmost with its
        // own taskbar entry.
        var parent = WindowClosing.Owner(owner);
        if (parent is not null)
        {
            Owner = parent;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            Topmost = true;
            ShowInTaskbar = true;
        }
        Show();
        Activate();
        return Choice;
    }

    /// Shows the open dialog above its owner instead of opening a duplicate one.
    public void BringToFront()
    {
        // A dialog that is closing or closed is not shown again.
        if (WindowClosing.IsClosingOrClosed(this))
        {
            return;
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Show();
        Activate();
    }
}
