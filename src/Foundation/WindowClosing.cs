using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace Deck.Foundation;

/// Tells a window that has begun closing, or is closed, from one that is open,
/// by WPF's own private flags.
internal static class WindowClosing
{
    /// <summary>
    /// Private WPF fields. If either is missing, every check below reports an open window.
    /// </summary>
    private static readonly FieldInfo? Closing = typeof(Window).GetField("_isClosing", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? Disposed = typeof(Window).GetField("_disposed", BindingFlags.Instance | BindingFlags.NonPublic);

    /// The app's windows, as a list taken at the moment of asking.
    internal static Func<IEnumerable<Window>> Windows { get; set; } =
        () => Application.Current?.Windows.OfType<Window>().ToList() ?? new List<Window>();

    public static bool Supported => Closing is not null && Disposed is not null;

    public static bool IsClosingOrClosed(Window window) =>
        Closing?.GetValue(window) is true || Disposed?.GetValue(window) is true;

    /// <summary>
    /// Excludes closed windows, which are not still leaving.
    /// </summary>
    public static bool IsClosing(Window window) => Closing?.GetValue(window) is true && Disposed?.GetValue(window) is not true;

    public static bool IsClosed(Window window) => Disposed?.GetValue(window) is true;

    public static void CloseSafely(Window window)
    {
        // WPF throws when Close is called on a window that is already closing.
        if (!IsClosingOrClosed(window))
        {
            window.Close();
        }
    }

    /// Set when the app is going away; no window is opened after that.
    public static bool Quitting { get; set; }

    /// The window to parent a dialog to -- null once it has begun leaving.
    public static Window? Owner(Window? window) =>
        window is not null && window.IsVisible && !IsClosingOrClosed(window) ? window : null;

    /// Shows the one there is of a window, opening one only when there is none.
    /// Opening a second delivers its events while the first is still finishing.
    public static void ShowSingle<T>(Func<T?> current, Func<T> make, Action<T> present) where T : Window
    {
        if (Quitting)
        {
            return;
        }

        var open = current();
        // A closed window cannot be shown again, so a new one is made.
        if (open is not null && IsClosed(open))
        {
            open = null;
        }

        if (open is null)
        {
            present(make());
            return;
        }

        if (!IsClosing(open))
        {
            present(open);
            return;
        }

        // Still leaving. Showing it now would open something being discarded.
        var dispatcher = open.Dispatcher;
        // Polls every 50 ms at Background priority until current() changes or the window finishes
        // closing. The whole decision then runs again, including the Quitting check.
        var wait = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
        wait.Tick += (_, _) =>
        {
            if (ReferenceEquals(current(), open) && IsClosing(open))
            {
                return;
            }

            wait.Stop();
            ShowSingle(current, make, present);
        };
        wait.Start();
    }

    /// Runs `action` on the app's dispatcher once no window is left on its way
    /// out.
    public static void WhenNoneClosing(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        if (!dispatcher.CheckAccess())
        {
            // Timers and window checks must run on the dispatcher's thread.
            dispatcher.BeginInvoke(() => WhenNoneClosing(action));
            return;
        }

        if (!Windows().Any(IsClosing))
        {
            action();
            return;
        }

        var wait = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
        wait.Tick += (_, _) =>
        {
            if (Windows().Any(IsClosing))
            {
                return;
            }

            wait.Stop();
            action();
        };
        wait.Start();
    }
}
