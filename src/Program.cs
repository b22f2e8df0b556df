/*
 * Turns a terminal profile name and a JSON request into a program to launch, and starts the WPF
 * application that hosts the terminals. Profiles.Resolve picks a shell or network client for each
 * profile. It finds the program through explicit candidate paths first and then through PATH
 * folders, and it checks request fields before passing them as arguments. Program.Main handles
 * quitting running copies, adds the bundled PuTTY folder to PATH, sets terminal variables, and
 * prepares settings and language before any window opens. It then runs the app and flushes
 * settings sync and stops DirectApp on exit.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace Deck;

sealed record SessionChoice(string Id, string Name, DateTimeOffset? UpdatedAt = null) {
    /// <summary>
    /// Collapses each whitespace run to one space and drops leading and trailing whitespace,
    /// because a space is written only before a later kept rune. Control and format characters are
    /// removed, so "  a \t b\n" becomes "a b".
    /// </summary>
    internal static string? Label(string? text) {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var output = new StringBuilder();
        var pendingSpace = false;
        foreach (var rune in text.EnumerateRunes()) {
            if (Rune.IsWhiteSpace(rune)) {
                pendingSpace = output.Length > 0;
                continue;
            }
            if (Rune.IsControl(rune) || Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.Format)
                continue;
            // Length counts UTF-16 chars, not runes. The ellipsis is added only when another
            // visible rune follows the first 140 chars.
            if (output.Length >= 140) {
                output.Append('…');
                break;
            }
            if (pendingSpace) output.Append(' ');
            output.Append(rune);
            pendingSpace = false;
        }

        var label = output.ToString();
        // A label that is empty or is just a GUID returns null, so a bare id is never shown as a
        // name.
        return label.Length == 0 || Guid.TryParse(label, out _) ? null : label;
    }
}

sealed record LaunchCommand(string Executable, params string[] Arguments) {
    public string? SessionId { get; init; }
    public string? SessionName { get; init; }
    /// <summary>
    /// Variables to set for the launched process, on top of what it inherits.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Environment { get; init; }
}

static class Profiles {
    private static string SystemTool(string path) =>
        Path.Combine(Environment.SystemDirectory, path);
    /// <summary>
    /// Candidates are tried in order, then name joined to each PATH folder. Quotes and spaces are
    /// stripped, and relative entries are skipped. Returns the first existing file, or null.
    /// </summary>
    internal static string? Find(string name, params string[] candidates) {
        var pathFolders = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator)
            .Select(x => x.Trim().Trim('"'))
            .Where(Path.IsPathFullyQualified);
        return candidates.Concat(pathFolders.Select(folder => Path.Combine(folder, name))).FirstOrDefault(File.Exists);
    }
    /// <summary>
    /// Throws with a message that names the missing program and adds the profile's help text.
    /// </summary>
    private static string Client(string name, string location, string help) =>
        Find(name, location) ?? throw new FileNotFoundException(string.Format(Resources.Strings.Error_NotFound, name, help));

    public static LaunchCommand Resolve(string profile, JsonElement request, string directory, bool skipPermissions) {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var help = Resources.Strings.Error_OpenSshHelp;
        string OpenSsh(string name) => Client(name, SystemTool(Path.Combine("OpenSSH", name)), help);
        switch (profile) {
            case "powershell":
                // pwsh is preferred over Windows PowerShell. The script wraps the existing prompt
                // so each prompt first writes an OSC 9;9 sequence with the current folder, then
                // returns the old prompt text. Locations outside the file system send nothing.
                return new LaunchCommand(
                    Find("pwsh.exe", Path.Combine(programFiles, "PowerShell", "7", "pwsh.exe"))
                        ?? Client("powershell.exe", SystemTool(@"WindowsPowerShell\v1.0\powershell.exe"), Resources.Strings.Error_PowerShellMissing),
                    "-NoLogo", "-NoExit", "-Command",
                    "$global:__DeckOriginalPrompt = (Get-Command prompt -CommandType Function).ScriptBlock\r\n" +
                    "function global:prompt {\r\n" +
                    "    $display = & $global:__DeckOriginalPrompt\r\n" +
                    "    $location = $ExecutionContext.SessionState.Path.CurrentLocation\r\n" +
                    "    if ($location.Provider.Name -eq 'FileSystem') {\r\n" +
                    "        [Console]::Write(('{0}]9;9;{1}{0}\\' -f [char]27,$location.ProviderPath))\r\n" +
                    "    }\r\n" +
                    "    $display\r\n" +
                    "}");
            case "cmd":
                // cmd gets the same OSC 9;9 sequence through PROMPT, where $E is escape and $P the
                // path. The user's own PROMPT is kept after it, or $P$G when there is none.
                var previous = Environment.GetEnvironmentVariable("PROMPT");
                return new LaunchCommand(Client("cmd.exe", SystemTool("cmd.exe"), Resources.Strings.Error_CmdMissing)) {
                    Environment = new Dictionary<string, string> {
                        ["PROMPT"] = "$E]9;9;$P$E\\" + (string.IsNullOrEmpty(previous) ? "$P$G" : previous)
                    }
                };
            case "claude-new" or "claude-resume":
                return ClaudeSessions.Resolve(profile, request, directory, skipPermissions);
            case "chatgpt-new" or "chatgpt-resume":
                return ChatGptSessions.Resolve(profile, request, directory, skipPermissions);
            case "ssh":
                return new LaunchCommand(OpenSsh("ssh.exe"), Field(request, "host"));
            case "sftp":
                return new LaunchCommand(OpenSsh("sftp.exe"), Field(request, "host"));
            case "scp":
                return new LaunchCommand(OpenSsh("scp.exe"), Field(request, "source"), Field(request, "destination"));
            case "ftp":
                // The host is optional here, and an empty value starts ftp with no arguments.
                var target = Field(request, "host", optional: true);
                return new LaunchCommand(Client("ftp.exe", SystemTool("ftp.exe"), Resources.Strings.Error_FtpHelp),
                    target.Length == 0 ? Array.Empty<string>() : new[] { target });
            case "putty":
                return new LaunchCommand(
                    Client("plink.exe", Path.Combine(AppContext.BaseDirectory, "Tools", "PuTTY", "plink.exe"), Resources.Strings.Error_PlinkHelp),
                    "-t", Field(request, "host"));
            default:
                throw new ArgumentException(Resources.Strings.Error_UnknownProfile);
        }
    }

    private static string FieldName(string name) => name == "source" ? Resources.Strings.Web_FieldSource : Resources.Strings.Web_FieldDestination;

    /// <summary>
    /// A missing or non-string property counts as empty. The trimmed value is rejected if it is
    /// empty (unless optional), starts with '-' so it cannot be read as an option, or holds control
    /// characters. For example, "  -oX" becomes "-oX" and is refused.
    /// </summary>
    private static string Field(JsonElement request, string name, bool optional = false) {
        var value = request.TryGetProperty(name, out var field) && field.ValueKind == JsonValueKind.String
            ? (field.GetString() ?? "").Trim() : "";
        if ((!optional && value.Length == 0) || value.StartsWith('-') || value.Any(char.IsControl))
            throw new ArgumentException(string.Format(Resources.Strings.Error_InvalidField, FieldName(name)));
        return value;
    }
}

static class Program {
    [STAThread]
    public static void Main(string[] args) {
        // The check ignores case, and this path exits without creating any UI.
        if (args.Contains("--quit", StringComparer.OrdinalIgnoreCase)) {
            Direct.DirectApp.QuitRunningCopies();
            return;
        }
        // The bundled folder goes last, so existing PATH entries win. Child processes and
        // Profiles.Find both see the change.
        var bundledPutty = Path.Combine(AppContext.BaseDirectory, "Tools", "PuTTY");
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable(
            "PATH",
            $"{path}{Path.PathSeparator}{bundledPutty}");
        // The terminal uses xterm escape sequences. Declare the terminfo name
        // and 24-bit color support.
        Environment.SetEnvironmentVariable("TERM", "xterm-256color");
        Environment.SetEnvironmentVariable("COLORTERM", "truecolor");
        // Settings are migrated and the language applied before any window or localized string is
        // created.
        DeckState.MigrateSettings();
        Foundation.AppLanguage.Apply();
        Foundation.MenuPlacement.UseStandardAlignment();

        // When AppInfo.TestDark is set, it overrides the system theme.
        var application = new Application {
            ShutdownMode = ShutdownMode.OnLastWindowClose,
            ThemeMode = Foundation.AppInfo.TestDark is bool dark
                ? (dark ? ThemeMode.Dark : ThemeMode.Light)
                : ThemeMode.System
        };
        try {
            // Windows are shown before Run. With OnLastWindowClose, closing the last one ends the
            // app.
            foreach (var state in DeckState.OpenForLaunch()) new TerminalWindow(state).Show();
            Settings.SettingsSyncSection.Start();
            Direct.DirectApp.Start(args.Contains("--install-update-now", StringComparer.OrdinalIgnoreCase));
            // Pending sync changes are flushed, if an engine exists, before DirectApp stops.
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
