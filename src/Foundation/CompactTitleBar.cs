/*
 * Builds a window's title bar as a four-column grid of icon, star-sized content, command panel and
 * a caption column that reserves room for the system caption buttons. The constructor installs a
 * WindowChrome on the window and hooks several window events to FollowWindow. FollowWindow reads
 * the window's rectangle and DWM's caption button bounds to size the caption column. When the
 * window is maximized, it also insets the window's content by its overhang of the monitor's work
 * area and grows the caption height to match. FitMenuItem is a separate static helper that
 * corrects a menu item's padding from its rendered template.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace Deck.Foundation;

/// <summary>
/// The window's custom top bar: the icon at the left, the content in the rest, the commands after it,
/// and room for the caption buttons at the right. WPF's aero caption buttons (a WindowChrome with
/// UseAeroCaptionButtons) are placed over the bar. The caption buttons' bounds are read from DWM each
/// time the window changes, and a maximized window's content is inset by its overhang of the work area.
/// </summary>
public sealed class CompactTitleBar : Grid
{
    public const double BarHeight = 40;

    public const double ItemHeight = 32;

    /// <summary>
    /// Used until DWM reports caption button bounds, and whenever that query fails or returns an
    /// empty rectangle.
    /// </summary>
    private const double DefaultCaptionWidth = 138;

    /// <summary>
    /// DWMWA_CAPTION_BUTTON_BOUNDS, which gives the caption buttons' rectangle relative to the
    /// window.
    /// </summary>
    private const int DwmCaptionButtonBounds = 5;

    /// <summary>
    /// MONITOR_DEFAULTTONEAREST: a window off every monitor still gets the closest one.
    /// </summary>
    private const uint DefaultToNearest = 2;

    private readonly Window _window;
    private readonly WindowChrome _chrome;
    private readonly Image _icon = new() { Width = 16, Height = 16 };
    /// <summary>
    /// Held as a field so FollowWindow can resize it to the measured button width.
    /// </summary>
    private readonly ColumnDefinition _captionColumn = new() { Width = new GridLength(DefaultCaptionWidth) };

    public CompactTitleBar(Window window, FrameworkElement content, IReadOnlyList<FrameworkElement> commands)
    {
        _window = window;

        Height = BarHeight;
        Background = Brushes.Transparent;

        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // MinWidth keeps some of the bar for the content even when the window is narrow.
        ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(1, GridUnitType.Star), MinWidth = 48 });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(_captionColumn);

        _icon.Margin = new Thickness(12, 0, 8, 0);
        _icon.VerticalAlignment = VerticalAlignment.Center;

        // High-quality resampling for the icon at any display scale.
        RenderOptions.SetBitmapScalingMode(_icon, BitmapScalingMode.HighQuality);

        Children.Add(_icon);

        content.HorizontalAlignment = HorizontalAlignment.Left;
        content.VerticalAlignment = VerticalAlignment.Center;
        // Inside the chrome's caption area, elements without this flag receive no clicks; the area
        // is treated as the caption.
        WindowChrome.SetIsHitTestVisibleInChrome(content, true);

        Grid.SetColumn(content, 1);
        Children.Add(content);

        var commandPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 4, 0),
        };

        foreach (var command in commands)
        {
            command.Height = ItemHeight;
            command.VerticalAlignment = VerticalAlignment.Center;

            // Only commands after the first get a left gap, so the first sits at the panel's
            // margin.
            if (commandPanel.Children.Count > 0)
            {
                command.Margin = new Thickness(2, 0, 0, 0);
            }

            WindowChrome.SetIsHitTestVisibleInChrome(command, true);
            commandPanel.Children.Add(command);
        }

        Grid.SetColumn(commandPanel, 2);
        Children.Add(commandPanel);

        // The chrome keeps the system resize border; the caption is the rest of the bar's height.
        var resize = SystemParameters.WindowResizeBorderThickness;

        // The caption height excludes the top resize border so that border and the caption
        // together fill the bar; with a top border of 4 the caption is 36.
        _chrome = new WindowChrome
        {
            ResizeBorderThickness = resize,
            CaptionHeight = BarHeight - resize.Top,
            GlassFrameThickness = WindowChrome.GlassFrameCompleteThickness,
            UseAeroCaptionButtons = true,
            NonClientFrameEdges = NonClientFrameEdges.None,
            CornerRadius = new CornerRadius(0),
        };
        WindowChrome.SetWindowChrome(window, _chrome);

        var dim = new Binding(nameof(Window.IsActive))
        {
            Source = window,
            Converter = new ActiveOpacity(),
        };
        _icon.SetBinding(OpacityProperty, dim);

        // FollowWindow reruns on each change that can move the caption buttons or the maximized
        // overhang; SizeChanged triggers it only while maximized.
        window.SourceInitialized += (_, _) => FollowWindow();
        window.ContentRendered += (_, _) => FollowWindow();
        window.Activated += (_, _) => FollowWindow();
        window.StateChanged += (_, _) => FollowWindow();
        window.DpiChanged += (_, _) => FollowWindow();
        window.SizeChanged += (_, _) =>
        {
            if (window.WindowState == WindowState.Maximized)
            {
                FollowWindow();
            }
        };
    }

    /// <summary>
    /// Fades an element with the window's activation (the bar's icon does this one).
    /// </summary>
    public void DimWhenInactive(FrameworkElement element) =>
        element.SetBinding(OpacityProperty, new Binding(nameof(Window.IsActive))
        {
            Source = _window,
            Converter = new ActiveOpacity(),
        });

    public ImageSource Icon
    {
        get => _icon.Source;
        set => _icon.Source = value;
    }

    internal double CaptionWidth => _captionColumn.Width.Value;

    private void FollowWindow()
    {
        var hwnd = new WindowInteropHelper(_window).Handle;
        // Before SourceInitialized there is no handle, and nothing can be measured yet.
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        // Win32 rectangles are in device pixels; dividing by this scale converts them to WPF
        // units.
        var scale = VisualTreeHelper.GetDpi(_window).DpiScaleX;

        GetWindowRect(hwnd, out var bounds);
        var captionWidth = DefaultCaptionWidth;
        if (DwmGetWindowAttribute(hwnd, DwmCaptionButtonBounds, out var buttons,
                Marshal.SizeOf<RECT>()) == 0 && buttons.Right > buttons.Left)
        {
            // With a window 1200 px wide, buttons starting at 1062 and a scale of 1.5, the column
            // becomes (1200 - 1062) / 1.5 = 92.
            captionWidth = Math.Max(0, (bounds.Right - bounds.Left - buttons.Left) / scale);
        }

        _captionColumn.Width = new GridLength(captionWidth);

        var margin = default(Thickness);
        // A restored window keeps the zero margin, which clears any inset left from being
        // maximized.
        if (_window.WindowState == WindowState.Maximized)
        {
            var monitor = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(MonitorFromWindow(hwnd, DefaultToNearest), ref monitor))
            {
                // A maximized window extends past the work area on each side; bounds.Left at -8
                // with the work area at 0 gives a left inset of 8 / scale.
                margin = new Thickness(
                    Math.Max(0, monitor.Work.Left - bounds.Left) / scale,
                    Math.Max(0, monitor.Work.Top - bounds.Top) / scale,
                    Math.Max(0, bounds.Right - monitor.Work.Right) / scale,
                    Math.Max(0, bounds.Bottom - monitor.Work.Bottom) / scale);
            }
        }

        if (_window.Content is FrameworkElement content)
        {
            content.Margin = margin;
        }

        // The top inset is added so the draggable caption still covers the whole visible bar.
        _chrome.CaptionHeight = margin.Top + BarHeight - _chrome.ResizeBorderThickness.Top;
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out RECT value, int size);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    /// <summary>
    /// Lines a menu item's label up with its content start: the rendered label and border are measured,
    /// the item's padding takes the difference between the label's place and the content start, and the
    /// label's extra desired height is taken off the top and bottom padding.
    /// </summary>
    public static void FitMenuItem(MenuItem item)
    {
        // Forces the template to be applied and laid out, so the label and border exist and have
        // positions.
        item.UpdateLayout();

        if (Descendant<AccessText>(item) is not { } label ||
            Descendant<Border>(item) is not { } border)
        {
            return;
        }

        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        // How much taller the label wants to be than it is laid out; zero when it fits.
        var shift = Math.Max(0, label.DesiredSize.Height - label.ActualHeight);
        const double contentStart = 8;
        // With the label at x = 12 inside the border, extra is -4 and both side paddings shrink by
        // 4.
        var extra = contentStart - label.TranslatePoint(default, border).X;
        var padding = item.Padding;
        // The top takes the larger half: a shift of 3 takes 2 off the top padding and 1 off the
        // bottom.
        item.Padding = new Thickness(padding.Left + extra, padding.Top - Math.Ceiling(shift / 2),
            padding.Right + extra, padding.Bottom - Math.Floor(shift / 2));
    }

    /// <summary>
    /// Depth-first search in child order; returns the first match, or null when none is found.
    /// </summary>
    private static T Descendant<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match)
            {
                return match;
            }

            if (Descendant<T>(child) is { } deeper)
            {
                return deeper;
            }
        }

        return null;
    }

    /// <summary>
    /// Field order matches the Win32 RECT, which the P/Invoke calls fill by position.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Matches Win32 MONITORINFO; Size must hold the struct's size before GetMonitorInfo, as set
    /// where it is created.
    /// </summary>
    private struct MONITORINFO
    {
        public int Size;
        public RECT Monitor;
        public RECT Work;
        public uint Flags;
    }

    /// <summary>
    /// Full opacity only when the bound value is true; any other value gives 0.6. The binding is
    /// one-way only.
    /// </summary>
    private sealed class ActiveOpacity : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is true ? 1d : 0.6;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
