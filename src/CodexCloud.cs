/*
 * Runs the Codex command-line tool's "cloud list" command as a child process and turns its JSON
 * output into one page of cloud sessions plus a cursor for the next page. ListAsync starts the
 * process, waits at most 25 seconds (linked to the caller's token), maps failures to IOException
 * or TimeoutException with resource messages, and hands the parsed root to ReadPage. ReadPage
 * keeps only task entries whose id is well formed and whose URL TaskUrl accepts for that id.
 */
using Deck.Foundation;
using Deck.Resources;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Deck;

internal static class CodexCloud
{
    internal static async Task<CloudPage> ListAsync(string? cursor, CancellationToken cancel)
    {
        // Pages hold at most 20 tasks. The cursor is passed as one "--cursor=value" argument, so
        // the value stays attached to its option.
        List<string> arguments = ["cloud", "list", "--json", "--limit", "20"];
        if (cursor is not null) arguments.Add("--cursor=" + cursor);
        LaunchCommand command = ChatGptSessions.Codex([.. arguments]);
        ProcessStartInfo start = new(command.Executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // Adding each argument to ArgumentList quotes it on its own instead of joining everything
        // into one command-line string.
        foreach (string argument in command.Arguments) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start) ?? throw new IOException(Resources.Strings.Error_CloudStart);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        try
        {
            // Closing stdin gives the child end-of-file at once, so a prompt for input cannot hold
            // the process until the timeout.
            process.StandardInput.Close();
            Task<string> output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            Task<string> errors = process.StandardError.ReadToEndAsync(timeout.Token);
            // Both pipes are drained while waiting for exit, so a child that fills the stderr
            // buffer cannot stall while stdout is being read, or the reverse.
            await Task.WhenAll(output, errors, process.WaitForExitAsync(timeout.Token)).ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                string error = await errors;
                // Stderr is matched case-insensitively against sign-in hints. For example, "HTTP
                // 401 Unauthorized" gives the sign-in message. The fragment "authenticat" covers
                // both "authenticate" and "authentication".
                if (new[] { "401", "403", "login", "log in", "sign in", "authenticat", "unauthorized", "forbidden" }
                    .Any(word => error.Contains(word, StringComparison.OrdinalIgnoreCase)))
                    throw new IOException(Resources.Strings.Error_CloudSignIn);
                throw new IOException(string.Format(Resources.Strings.Error_CloudLoad, process.ExitCode));
            }
            using JsonDocument document = JsonDocument.Parse(await output);
            return ReadPage(document.RootElement);
        }
        catch (JsonException error)
        {
            // Parse errors and the JsonException from ReadPage both reach the caller as an
            // IOException with the unreadable-output message.
            throw new IOException(Resources.Strings.Error_CloudUnreadable, error);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // The filter sends only the 25-second timer's cancellation here. When the caller's own
            // token is cancelled, its OperationCanceledException passes through unchanged.
            throw new TimeoutException(Resources.Strings.Error_CloudTimeout);
        }
        finally
        {
            try
            {
                // After a timeout or an error the child may still be running, so it is killed
                // together with its children. A Win32Exception is ignored only when the process
                // has exited in the meantime.
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) when (process.HasExited) { }
        }
    }

    /// <summary>
    /// Throws JsonException when the root is not an object with a "tasks" array. ListAsync turns
    /// that into the unreadable-output IOException. The returned cursor is null when the output
    /// gives none or only whitespace.
    /// </summary>
    internal static CloudPage ReadPage(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("tasks", out JsonElement tasks)
            || tasks.ValueKind != JsonValueKind.Array)
            throw new JsonException(Resources.Strings.Error_CloudUnreadable);

        List<CloudSession> sessions = [];
        foreach (JsonElement task in tasks.EnumerateArray())
        {
            if (task.ValueKind != JsonValueKind.Object) continue;
            string? id = Text(task, "id");
            // Ids must be 1 to 200 ASCII letters, digits, '-' or '_'. For example, "task_a-9" is
            // kept and "a/b" is skipped. TaskUrl joins the id into a path, so this check matters
            // there.
            if (string.IsNullOrEmpty(id) || id.Length > 200 || !id.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_')) continue;
            Uri? url = TaskUrl(Text(task, "url"), id);
            if (url is null) continue;
            string label = SessionChoice.Label(Text(task, "title"));
            // A title whose label equals the id is stored as null. An "updated_at" without an
            // offset is read as UTC, and one that does not parse gives null.
            sessions.Add(new CloudSession(id, label == id ? null : label, SessionChoice.Label(Text(task, "status")),
                DateTimeOffset.TryParse(Text(task, "updated_at"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset value) ? value : null,
                url));
        }
        string? next = Text(data, "cursor");
        return new CloudPage(sessions, string.IsNullOrWhiteSpace(next) ? null : next);
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string. For example, a numeric
    /// "id" gives null, and the task is skipped.
    /// </summary>
    private static string? Text(JsonElement root, string property) =>
        root.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static Uri? TaskUrl(string? value, string id)
    {
        // Only absolute https URLs on exactly chatgpt.com or chat.openai.com are accepted, with
        // the default port and no user info. Subdomains and explicit ports are rejected.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? url) || url.Scheme != Uri.UriSchemeHttps
            || url.IdnHost is not ("chatgpt.com" or "chat.openai.com") || !url.IsDefaultPort || url.UserInfo.Length != 0)
            return null;
        string path = url.AbsolutePath.TrimEnd('/');
        return path == "/codex/tasks/" + id || path == "/codex/cloud/tasks/" + id || path == "/remote/" + id ? url : null;
    }
}
