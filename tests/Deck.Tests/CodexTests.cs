/*
 * Tests ChatGptSessions and CodexCloud by running whatever codex.exe With puts first on PATH, with
 * CODEX_HOME pointed at a temporary folder. FindRoot walks up from the build output to the
 * repository root. RealCodex links the installed native binary, and the stubs/codex folder serves
 * the resolving and paging tests. Conversation writes the rollout file that ListAsync has to find.
 * With changes process-wide variables and restores them afterwards, so each test sees only its own
 * settings.
 */
using System.Text.Json;
using Deck.Resources;

namespace Deck.Tests;

/// <summary>
/// Codex conversations and cloud tasks, run against the real Codex CLI (npm's @openai/codex under
/// the repository's node_modules) or the stand-in in stubs/codex, each put on PATH as codex.exe.
/// </summary>
public class CodexTests {
    /// <summary>
    /// Both paths are computed once per test run from the folder the tests were built into.
    /// </summary>
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    static readonly string Stub = Path.Combine(Root, "stubs", "codex");

    /// <summary>
    /// The trailing separator is trimmed first, because GetDirectoryName of a path ending in a
    /// separator returns that same folder rather than its parent.
    /// </summary>
    static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "package.json")) && Directory.Exists(Path.Combine(folder, "stubs"))
            ? folder
            : FindRoot(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder))!);

    /// <summary>A folder holding the real CLI's native binary as codex.exe.</summary>
    static string RealCodex() {
        // Looks through every codex-linux-* package and each vendor subfolder for bin/codex and
        // takes the first that exists. First throws when none is installed.
        var binary = Directory.GetDirectories(Path.Combine(Root, "node_modules", "@openai"), "codex-linux-*")
            .SelectMany(package => Directory.GetDirectories(Path.Combine(package, "vendor")))
            .Select(vendor => Path.Combine(vendor, "bin", "codex"))
            .First(File.Exists);
        var folder = TestData.NewFolder();
        // A symbolic link named codex.exe lets the lookup by that name reach the native binary.
        File.CreateSymbolicLink(Path.Combine(folder, "codex.exe"), binary);
        return folder;
    }

    /// <summary>Runs the test with this folder first on PATH and this CODEX_HOME.</summary>
    static async Task With(string folder, string codexHome, Func<Task> test) {
        // Both old values are saved so that the finally block can restore them even when the test
        // fails. Prepending the folder to PATH makes its codex.exe win over any other.
        var (oldPath, oldHome) = (Environment.GetEnvironmentVariable("PATH"), Environment.GetEnvironmentVariable("CODEX_HOME"));
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + oldPath);
        Environment.SetEnvironmentVariable("CODEX_HOME", codexHome);
        try { await test(); }
        finally {
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Environment.SetEnvironmentVariable("CODEX_HOME", oldHome);
        }
    }

    /// <summary>A conversation as Codex keeps it: a rollout file whose first line names its folder.</summary>
    static string Conversation(string home, string folder, string prompt) {
        // A time-ordered version 7 UUID in "D" form. It appears both in the meta line and at the
        // end of the file name.
        var id = Guid.CreateVersion7().ToString("D");
        // Rollouts sit in year, month and day folders under sessions.
        var day = Directory.CreateDirectory(Path.Combine(home, "sessions", "2025", "01", "02")).FullName;
        string Line(string type, object payload) =>
            JsonSerializer.Serialize(new { timestamp = "2025-01-02T10:00:00.000Z", type, payload });
        // The file holds three lines: session_meta carrying the id and cwd, the user message as a
        // response item, and the matching user_message event.
        File.WriteAllLines(Path.Combine(day, $"rollout-2025-01-02T10-00-00-{id}.jsonl"), [
            Line("session_meta", new {
                id, timestamp = "2025-01-02T10:00:00.000Z", cwd = folder, originator = "codex_cli_rs",
                cli_version = "0.0.0", source = "cli", model_provider = "openai"
            }),
            Line("response_item", new {
                type = "message", role = "user", content = new[] { new { type = "input_text", text = prompt } }
            }),
            Line("event_msg", new { type = "user_message", message = prompt }),
        ]);
        return id;
    }

    [Fact]
    public Task ListAsyncListsOnlyTheFolderConversations() {
        var (home, mine, other) = (TestData.NewFolder(), TestData.NewFolder(), TestData.NewFolder());
        // The prompt's repeated spaces and newline are expected to collapse into the listed name
        // "fix the build".
        var id = Conversation(home, mine, "fix   the\nbuild");
        // A conversation recorded for another folder must not be listed.
        Conversation(home, other, "elsewhere");
        return With(RealCodex(), home, async () => {
            var sessions = await ChatGptSessions.ListAsync(mine, CancellationToken.None);
            var session = Assert.Single(sessions);
            Assert.Equal((id, "fix the build"), (session.Id, session.Name));
            Assert.NotNull(session.UpdatedAt);
        });
    }

    [Fact]
    public Task ListAsyncFailsWithoutCodex() =>
        With(TestData.NewFolder(), TestData.NewFolder(), async () => {
            // PATH now starts with an empty folder and CODEX_HOME is fresh, so no codex.exe is
            // found. The failure carries the localized Error_CodexMissing text.
            var error = await Assert.ThrowsAsync<FileNotFoundException>(
                () => ChatGptSessions.ListAsync(TestData.NewFolder(), CancellationToken.None));
            Assert.Equal(Strings.Error_CodexMissing, error.Message);
        });

    [Fact]
    public Task ResolveStartsResumesAndBypasses() =>
        With(Stub, TestData.NewFolder(), () => {
            var folder = TestData.NewFolder();
            var id = Guid.NewGuid().ToString("D");
            LaunchCommand Resolve(string profile, object request, bool bypass = false) =>
                ChatGptSessions.Resolve(profile, JsonSerializer.SerializeToElement(request), folder, bypass);

            // A new chat without an id runs codex.exe with no arguments and reports no session id.
            var fresh = Resolve("chatgpt-new", new { });
            Assert.Equal(Path.Combine(Stub, "codex.exe"), fresh.Executable);
            Assert.Empty(fresh.Arguments);
            Assert.Null(fresh.SessionId);
            // A new chat's saved id is resumed.
            Assert.Equal(["resume", id], Resolve("chatgpt-new", new { sessionId = id }).Arguments);
            // The upper-case id is resumed in lower case, and the name is trimmed with its tab
            // collapsed. Bypass adds its flag after the id.
            var resumed = Resolve("chatgpt-resume", new { sessionId = id.ToUpperInvariant(), sessionName = " my\tchat " }, true);
            Assert.Equal(["resume", id, "--dangerously-bypass-approvals-and-sandbox"], resumed.Arguments);
            Assert.Equal((id, "my chat"), (resumed.SessionId, resumed.SessionName));
            return Task.CompletedTask;
        });

    [Fact]
    public Task ResolveRefuses() =>
        With(Stub, TestData.NewFolder(), () => {
            var folder = TestData.NewFolder();
            Exception Refusal(string profile, object request, string directory) =>
                Assert.ThrowsAny<Exception>(() =>
                    ChatGptSessions.Resolve(profile, JsonSerializer.SerializeToElement(request), directory, false));

            // Resume without an id, resume with the hyphen-free form, and new chat in a folder
            // that does not exist are refused, each with its own exception type and, for the first
            // two, its own message.
            Assert.Equal(Strings.Error_ChooseCodex, Assert.IsType<ArgumentException>(Refusal("chatgpt-resume", new { }, folder)).Message);
            Assert.Equal(Strings.Error_CodexIdUuid,
                Assert.IsType<ArgumentException>(Refusal("chatgpt-resume", new { sessionId = Guid.NewGuid().ToString("N") }, folder)).Message);
            Assert.IsType<DirectoryNotFoundException>(Refusal("chatgpt-new", new { }, Path.Combine(folder, "gone")));
            return Task.CompletedTask;
        });

    [Fact]
    public Task CloudListPagesAndSkipsBadTasks() {
        var home = TestData.NewFolder();
        object Entry(string id, string host = "chatgpt.com") => new {
            id, title = "Task " + id, status = "ready", updated_at = "2025-01-02T10:00:00Z",
            url = $"https://{host}/codex/tasks/{id}"
        };
        // Two bad entries come first, one with a space in its id and one on a foreign host,
        // followed by task_2 through task_21.
        var tasks = new List<object> { Entry("bad id"), Entry("foreign", "example.com") };
        tasks.AddRange(Enumerable.Range(2, 20).Select(i => Entry("task_" + i)));
        File.WriteAllText(Path.Combine(home, "cloud-tasks.json"), JsonSerializer.Serialize(tasks));
        return With(Stub, home, async () => {
            var first = await CodexCloud.ListAsync(null, CancellationToken.None);
            // The first page holds task_2 through task_19, so 18 good tasks out of 20 entries
            // read. The cursor "20" counts the raw entries, bad ones included, and the next page
            // resumes at task_20.
            Assert.Equal(Enumerable.Range(2, 18).Select(i => "task_" + i), first.Sessions.Select(s => s.Id));
            Assert.Equal("20", first.NextCursor);
            var last = await CodexCloud.ListAsync(first.NextCursor, CancellationToken.None);
            Assert.Equal(["task_20", "task_21"], last.Sessions.Select(s => s.Id));
            // A null cursor means there are no further pages.
            Assert.Null(last.NextCursor);
        });
    }

    [Fact]
    public Task CloudListWithoutSignInSaysSo() =>
        With(RealCodex(), TestData.NewFolder(), async () => {
            // The real CLI with an empty CODEX_HOME has no sign-in. That surfaces as an
            // IOException with Error_CloudSignIn.
            var error = await Assert.ThrowsAsync<IOException>(() => CodexCloud.ListAsync(null, CancellationToken.None));
            Assert.Equal(Strings.Error_CloudSignIn, error.Message);
        });
}
