using System.Text.Json;
using System.Windows;

namespace Deck;

static class Program {
    [STAThread]
    public static void Main(string[] args) {
        // The "--quit" option only stops other copies. It returns before the environment is
        // changed or any window opens.
        if (args.Contains("--quit", StringComparer.OrdinalIgnoreCase)) {
            Direct.DirectApp.QuitRunningCopies();
            return;
        }
        var bundledPutty = Path.Combine(AppContext.BaseDirectory, "Tools", "PuTTY");
        var path = Environment.GetEnvironmentVariable("PATH");
        // The bundled PuTTY folder goes last, so folders already on PATH take precedence. Child
        // shells inherit this PATH.
        Environment.SetEnvironmentVariable(
            "PATH",
            $"{path}{Path.PathSeparator}{bundledPutty}");
        // The terminal uses xterm escape sequences. Declare the terminfo name
        // and 24-bit color support.
        Environment.SetEnvironmentVariable("TERM", "xterm-256color");
        Environment.SetEnvironmentVariable("COLORTERM", "truecolor");
        DeckState.MigrateSettings();
        Foundation.AppLanguage.Apply();
        Foundation.MenuPlacement.UseStandardAlignment();

        // When TestDark is set it overrides the system theme. Closing the last restored window
        // ends Run.
        var application = new Application {
            ShutdownMode = ShutdownMode.OnLastWindowClose,
            ThemeMode = Foundation.AppInfo.TestDark is bool dark
                ? (dark ? ThemeMode.Dark : ThemeMode.Light)
                : ThemeMode.System
        };
        // A failure while restoring windows, starting services or running is shown in a message
        // box instead of ending in an unhandled exception.
        try {
            foreach (var state in DeckState.OpenForLaunch()) new TerminalWindow(state).Show();
            Settings.SettingsSyncSection.Start();
            Direct.DirectApp.Start(args.Contains("--install-update-now", StringComparer.OrdinalIgnoreCase));
            // Registered only after startup succeeds. It flushes pending settings sync before the
            // app stops.
            application.Exit += (_, _) => {
                Settings.SettingsSyncSection.Engine?.Flush();
                Direct.DirectApp.Stop();
            };
            application.Run();
        } catch (Exception error) {
            MessageBox.Show(string.Format(Resources.Strings.App_CouldNotOpen, error.Message),
                "Deck", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
