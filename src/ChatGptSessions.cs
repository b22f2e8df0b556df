using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Deck.Foundation;
using Deck.Resources;

namespace Deck;

/// <summary>
/// Codex conversations: the command lines that start or resume them, and the list of a folder's
/// conversations that the Codex CLI's app server keeps.
/// </summary>
static class ChatGptSessions
{
    /// <summary>
    /// The Codex CLI with these arguments. npm puts only a codex.cmd shim on PATH, so the native
    /// codex.exe inside a global npm install is tried before PATH.
    /// </summary>
    internal static LaunchCommand Codex(params string[] arguments)
    {
        var npm = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "npm", "node_modules", "@openai", "codex", "node_modules", "@openai");
        var file = Profiles.Find("codex.exe",
            Path.Combine(npm, "codex-win32-x64", "vendor", "x86_64-pc-windows-msvc", "bin", "codex.exe"),
            Path.Combine(npm, "codex-win32-arm64", "vendor", "aarch64-pc-windows-msvc", "bin", "codex.exe")) ??
            throw new FileNotFoundException(Strings.Error_CodexMissing);
        return new LaunchCommand(file, arguments);
    }

    internal static LaunchCommand Resolve(
        string profile,
        JsonElement request,
        string directory,
        bool skipPermissions)
    {
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException(string.Format(Strings.Settings_FolderMissing, directory));
        var requested = Text(request, "sessionId");
        if (profile == "chatgpt-resume" && string.IsNullOrEmpty(requested))
            throw new ArgumentException(Strings.Error_ChooseCodex);
        var arguments = new List<string>();
        string? session = null;
        // A chatgpt-new request keeps a saved id only while that chat exists (PrepareStart checks),
        // and then resumes it like chatgpt-resume does.
        if (!string.IsNullOrEmpty(requested))
        {
            if (!Guid.TryParseExact(requested, "D", out var selected))
                throw new ArgumentException(Strings.Error_CodexIdUuid);
            session = selected.ToString("D");
            arguments.AddRange(["resume", session]);
        }
        if (skipPermissions) arguments.Add("--dangerously-bypass-approvals-and-sandbox");
        // A new chat has no id until Codex writes it, so SessionId stays null and the page is told
        // it is a new chat.
        return Codex([.. arguments]) with
        {
            SessionId = session,
            SessionName = session is null ? null : SessionChoice.Label(Text(request, "sessionName")),
        };
    }

    /// <summary>
    /// The folder's conversations, newest first, as the app server lists them. Every failure is
    /// reported with its own text, and the app server is ended on every path.
    /// </summary>
    internal static async Task<IReadOnlyList<SessionChoice>> ListAsync(string folder, CancellationToken cancel)
    {
        var command = Codex("app-server");
        ProcessStartInfo start = new(command.Executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in command.Arguments) start.ArgumentList.Add(argument);
        Process? started;
        try
        {
            started = Process.Start(start);
        }
        catch (Win32Exception error)
        {
            throw new IOException(Strings.Error_CodexListStart, error);
        }
        using var process = started ?? throw new IOException(Strings.Error_CodexListStart);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        var next = 0;

        // One JSON-RPC message a line. A pipe that broke means the app server has ended.
        async Task Send(object message)
        {
            try
            {
                await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(message).AsMemory(), timeout.Token);
                await process.StandardInput.FlushAsync(timeout.Token);
            }
            catch (IOException error)
            {
                throw new IOException(Strings.Error_CodexClosed, error);
            }
        }

        // Sends one request and waits for the answer with its id. Notifications and the server's
        // own requests that arrive in between are passed over.
        async Task<JsonElement> Call(string method, object parameters)
        {
            var id = ++next;
            await Send(new { id, method, @params = parameters });
            while (true)
            {
                var line = await process.StandardOutput.ReadLineAsync(timeout.Token) ??
                    throw new IOException(Strings.Error_CodexClosed);
                using var document = JsonDocument.Parse(line);
                var message = document.RootElement;
                if (message.ValueKind != JsonValueKind.Object || message.TryGetProperty("method", out _) ||
                    !message.TryGetProperty("id", out var answer) ||
                    !answer.TryGetInt32(out var number) || number != id) continue;
                if (message.TryGetProperty("error", out _) || !message.TryGetProperty("result", out var result))
                    throw new IOException(Strings.Error_CodexRead);
                return result.Clone();
            }
        }

        try
        {
            // Its log lines are drained so a full stderr pipe cannot stall it.
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            await Call("initialize", new { clientInfo = new { name = "deck", version = AppInfo.Version } });
            await Send(new { method = "initialized" });
            var sessions = new List<SessionChoice>();
            string? cursor = null;
            do
            {
                var page = await Call("thread/list", new { cwd = folder, sortKey = "updated_at", cursor });
                foreach (var thread in page.GetProperty("data").EnumerateArray())
                {
                    // Only ids that Resolve accepts are offered.
                    if (!Guid.TryParseExact(Text(thread, "id"), "D", out var id)) continue;
                    sessions.Add(new SessionChoice(id.ToString("D"),
                        SessionChoice.Label(Text(thread, "name")) ?? SessionChoice.Label(Text(thread, "preview"))!,
                        thread.TryGetProperty("updatedAt", out var updated) && updated.TryGetInt64(out var seconds)
                            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                            : null));
                }
                cursor = Text(page, "nextCursor");
            }
            while (!string.IsNullOrEmpty(cursor));
            return sessions;
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new IOException(Strings.Error_CodexRead, error);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new TimeoutException(Strings.Error_CodexTimeout);
        }
        finally
        {
            try
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException) { }
            catch (Win32Exception) when (process.HasExited) { }
        }
    }

    static string? Text(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object &&
        value.TryGetProperty(key, out var item) &&
        item.ValueKind == JsonValueKind.String ? item.GetString() : null;
}
