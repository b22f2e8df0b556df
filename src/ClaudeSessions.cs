using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Deck.Resources;

namespace Deck;

static class ClaudeSessions
{
    const int MetadataWindow = 64 * 1024;

    static string ConfigDirectory
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
            // An empty CLAUDE_CONFIG_DIR is treated as unset.
            return string.IsNullOrEmpty(configured)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude")
                : configured;
        }
    }

    internal static LaunchCommand Resolve(
        string profile,
        JsonElement request,
        string directory,
        bool skipPermissions)
    {
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException(Strings.Error_ClaudeFolderMissing);

        // `where` only sees PATH and its .exe fallback. Claude's own standalone
        // installer puts the executable here without changing PATH.
        var standalone = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local", "bin", "claude.exe");
        var file = Profiles.Find("claude.exe", [standalone]) ??
            throw new FileNotFoundException(Strings.Error_ClaudeMissing);
        var requested = Text(request, "sessionId");
        // The cloud picker applies only to a resume with no session id; it ignores any id lookup.
        if (profile == "claude-resume" && string.IsNullOrEmpty(requested) &&
            request.TryGetProperty("cloudPicker", out var picker) &&
            picker.ValueKind == JsonValueKind.True)
        {
            return new LaunchCommand(file,
                skipPermissions
                    ? ["--teleport", "--dangerously-skip-permissions"]
                    : ["--teleport"]);
        }
        if (profile == "claude-resume" && string.IsNullOrEmpty(requested))
            throw new ArgumentException(Strings.Error_ChooseClaude);
        Guid selected;
        if (!string.IsNullOrEmpty(requested))
        {
            // Only the hyphenated 36-character form is accepted, and the all-zero id is rejected.
            if (!Guid.TryParseExact(requested, "D", out selected) || selected == Guid.Empty)
                throw new ArgumentException(Strings.Error_ClaudeIdUuid);
        }
        else
        {
            selected = Guid.NewGuid();
        }
        var session = selected.ToString("D");
        // A new session has no transcript, so it is started with --session-id and the caller knows
        // its id before Claude writes anything.
        var transcript = requested is null ? null : FindTranscript(directory, session);
        // Do not let --resume invent an empty transcript for an unknown id.
        if (profile == "claude-resume" && transcript is null)
            throw new FileNotFoundException(string.Format(Strings.Error_ClaudeNoTranscript, session));
        var arguments = new List<string> { transcript is null ? "--session-id" : "--resume", session };
        if (skipPermissions) arguments.Add("--dangerously-skip-permissions");
        return new LaunchCommand(file, [.. arguments])
        {
            SessionId = session,
            SessionName = transcript is null ? null : ReadTranscript(transcript)?.Name,
        };
    }

    internal static IReadOnlyList<SessionChoice> List(string directory)
    {
        var transcripts = new List<(DateTime Modified, SessionChoice Choice)>();
        var folder = NormalizeFolder(directory);
        // The picker opens a folder, not a project. Only inspect the matching
        // project bucket instead of walking the whole account transcript tree.
        foreach (var project in ProjectDirectories(folder))
        {
            foreach (var file in new DirectoryInfo(project).EnumerateFiles("*.jsonl"))
            {
                // Only files named by a hyphenated GUID are sessions; other .jsonl files are
                // skipped.
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file.Name), "D", out var id)) continue;
                var transcript = ReadTranscript(file.FullName);
                // Older transcripts may omit cwd. They are offered rather than
                // disappearing, but only when their bucket is this folder.
                if (transcript is null ||
                    transcript.Folder is not null &&
                    !string.Equals(folder, transcript.Folder, StringComparison.OrdinalIgnoreCase)) continue;
                transcripts.Add((file.LastWriteTimeUtc,
                    new SessionChoice(id.ToString("D"), transcript.Name,
                        new DateTimeOffset(file.LastWriteTimeUtc))));
            }
        }
        // Newest first, by the file's last write time.
        return [.. transcripts.OrderByDescending(item => item.Modified).Select(item => item.Choice)];
    }

    /// <summary>
    /// Reads the transcript name. <c>Name</c> remains current across Claude
    /// restarts under a new PID.
    /// </summary>
    internal static string? GetName(string directory, string id)
    {
        if (!Guid.TryParseExact(id, "D", out var session)) return null;
        var file = FindTranscript(directory, session.ToString("D"));
        return file is null ? null : ReadTranscript(file)?.Name;
    }

    // Local availability is decided by finding the transcript, never by
    // comparing folder names.
    internal static bool HasConversation(string directory, string id)
    {
        if (!Guid.TryParseExact(id, "D", out var session)) return false;
        var file = FindTranscript(directory, session.ToString("D"));
        return file is not null && ReadTranscript(file)?.HasTurns == true;
    }

    /// <summary>
    /// Ignores the human-edited executable, title and cwd. Only a live PID and
    /// a metadata timestamp in the launch window are enough to own it here.
    /// </summary>
    internal static ClaudeActivity? GetActive(int processId, DateTime startedUtc)
    {
        var file = Path.Combine(ConfigDirectory, "sessions", processId.ToString(CultureInfo.InvariantCulture) + ".json");
        try
        {
            using var stream = OpenMetadata(file);
            // Session metadata is small; skip an oversized file rather than
            // parsing it on every poll.
            if (stream.Length > MetadataWindow) return null;
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("pid", out var pid) ||
                !pid.TryGetInt32(out var actualPid) ||
                actualPid != processId ||
                !Guid.TryParseExact(Text(root, "sessionId"), "D", out var session))
                return null;
            if (long.TryParse(Text(root, "procStart"), out var processFileTime))
            {
                using var process = Process.GetProcessById(processId);
                var actualStart = process.StartTime;
                // The stored start time must match the process start FILETIME exactly, so a reused
                // PID with different metadata is rejected.
                if (actualStart.ToFileTimeUtc() != processFileTime) return null;
            }
            else if (!root.TryGetProperty("startedAt", out var startedAt) ||
                !startedAt.TryGetInt64(out var startedMs) ||
                DateTimeOffset.FromUnixTimeMilliseconds(startedMs).UtcDateTime <
                startedUtc.AddSeconds(-2))
                return null;
            return new ClaudeActivity(session.ToString("D"), SessionChoice.Label(Text(root, "name")),
                AbsoluteFolder(Text(root, "cwd")));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException or
            ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    static string? FindTranscript(string directory, string id)
    {
        var name = id + ".jsonl";
        // A transcript may sit in another project bucket, so fall back to all of them.
        var root = Path.Combine(ConfigDirectory, "projects");
        if (!Directory.Exists(root)) return null;
        var folder = NormalizeFolder(directory);
        // The folder's own buckets are searched first; the full scan may visit them again, which
        // only repeats a failed check.
        var groups = ProjectDirectories(folder).Concat(Directory.EnumerateDirectories(root));
        foreach (var group in groups)
        {
            var file = new FileInfo(Path.Combine(group, name));
            // An empty file counts as absent, so resuming never targets an empty transcript.
            if (file.Exists && file.Length > 0) return file.FullName;
        }
        return null;
    }

    static IEnumerable<string> ProjectDirectories(string directory)
    {
        var root = Path.Combine(ConfigDirectory, "projects");
        if (!Directory.Exists(root)) return [];
        // Every character other than ASCII letters and digits becomes '-', so C:\Work\app maps to
        // the bucket C--Work-app.
        var exact = Regex.Replace(directory.Normalize(), "[^a-zA-Z0-9]", "-");
        // Claude shortens long project-folder ids and appends its own hash.
        // Match only that bounded family rather than scanning the whole tree.
        if (exact.Length > 200)
            return Directory.EnumerateDirectories(root, exact[..200] + "-*");

        var path = Path.Combine(root, exact);
        return Directory.Exists(path) ? [path] : [];
    }

    /// <summary>
    /// Claude prefers a user title and falls back to ai-title, then to the
    /// first user prompt.
    /// </summary>
    static Transcript? ReadTranscript(string file)
    {
        try
        {
            // Claude's live transcript can remain write-locked while it idles;
            // read-only sharing still reaches the appended custom title.
            using var stream = OpenMetadata(file);
            var length = stream.Length;
            if (length == 0) return null;
            string? folder = null, customTitle = null, generatedTitle = null,
                preview = null;
            var hasTurns = false;
            void ReadWindow(long offset, int count)
            {
                stream.Position = offset;
                var bytes = new byte[count];
                // Passing false returns a short count at end of file instead of throwing, so a
                // file that shrank is read as far as it goes.
                var read = stream.ReadAtLeast(bytes, count, false);
                // A reader may be observing Claude's append in flight. Ignore the
                // possible partial tail rather than replacing the whole label.
                foreach (var raw in Encoding.UTF8.GetString(bytes, 0, read).Split('\n'))
                {
                    // A line cut off at either window edge fails to parse and is skipped by the
                    // JsonException catch.
                    if (raw.Length == 0) continue;
                    try
                    {
                        using var document = JsonDocument.Parse(raw);
                        var entry = document.RootElement;
                        // The first absolute cwd in the file fixes the folder; relative or blank
                        // values are ignored.
                        folder ??= AbsoluteFolder(Text(entry, "cwd"));
                        customTitle = SessionChoice.Label(Text(entry, "customTitle")) ?? customTitle;
                        generatedTitle = SessionChoice.Label(Text(entry, "aiTitle")) ?? generatedTitle;
                        var type = Text(entry, "type");
                        // Any user or assistant entry in either window marks the transcript as
                        // having turns.
                        hasTurns |= type is "user" or "assistant";
                        if (type == "user" && preview is null) preview = UserPreview(entry);
                    }
                    catch (JsonException) { }
                }
            }
            // The cast cannot overflow, because the count is capped at 128 KiB.
            ReadWindow(0, (int)Math.Min(128L * 1024, length));
            if (length > 128L * 1024)
                ReadWindow(length - MetadataWindow, MetadataWindow);
            return new(folder, customTitle ?? generatedTitle ?? preview, hasTurns);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    // Share read, write and delete so Claude's writer can keep working on the
    // file while it is read.
    static FileStream OpenMetadata(string file) =>
        new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    static string NormalizeFolder(string directory) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));

    static string? AbsoluteFolder(string? value) =>
        string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value)
            ? null
            : NormalizeFolder(value);

    static string? Text(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object &&
        value.TryGetProperty(key, out var item) &&
        item.ValueKind == JsonValueKind.String ? item.GetString() : null;

    static string? UserPreview(JsonElement entry)
    {
        // Meta and sidechain user entries never supply the preview.
        if (entry.TryGetProperty("isMeta", out var meta) && meta.ValueKind == JsonValueKind.True ||
            entry.TryGetProperty("isSidechain", out var sidechain) && sidechain.ValueKind == JsonValueKind.True ||
            !entry.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object ||
            !message.TryGetProperty("content", out var content))
        {
            return null;
        }
        if (content.ValueKind == JsonValueKind.String) return LabelPreview(content.GetString());
        if (content.ValueKind == JsonValueKind.Array)
        {
            foreach (var block in content.EnumerateArray())
            {
                if (Text(block, "type") != "text") continue;
                if (LabelPreview(Text(block, "text")) is { } preview) return preview;
            }
        }
        return null;
    }

    internal static string? LabelPreview(string? raw)
    {
        var preview = SessionChoice.Label(raw);
        // A preview that starts with '<' is not used as a label, and the next text block is tried
        // instead.
        return preview?.StartsWith('<') == true ? null : preview;
    }

    sealed record Transcript(string? Folder, string? Name, bool HasTurns);
}

/// <summary>
/// The conversation a running Claude process reports as its own: its id, its name and its folder.
/// </summary>
sealed record ClaudeActivity(string Id, string? Name, string? Directory);
