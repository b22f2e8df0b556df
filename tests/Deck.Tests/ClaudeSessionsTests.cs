/*
 * Tests ClaudeSessions against transcripts and session records written into a temporary Claude
 * config folder. The constructor points CLAUDE_CONFIG_DIR at a fresh home folder, and Dispose
 * restores the earlier value and disposes the fake claude program. Write lays a transcript out as
 * home/projects/<bucket>/<id>.jsonl and sets its last-write time, which is what the listing orders
 * by. Chat and Resolve wrap the common cases, and every timestamp is taken relative to the single
 * instant held in now. Because the variable is process-wide, each test depends on the constructor
 * having run first.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Deck.Tests;

public sealed class ClaudeSessionsTests : IDisposable {
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the value from before the
    /// test changed it, and Dispose puts it back.
    /// </summary>
    readonly string? configured = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
    readonly string home = TestData.NewFolder();
    readonly string work = TestData.NewFolder();
    /// <summary>
    /// Its Folder is where the Resolve tests expect claude.exe to be found, as the Executable
    /// assertions show.
    /// </summary>
    readonly FakePrograms claude = new("claude.exe");
    /// <summary>
    /// Captured once, so every written time and every expected UpdatedAt in a test is measured from
    /// the same instant.
    /// </summary>
    readonly DateTime now = DateTime.UtcNow;

    public ClaudeSessionsTests() => Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", home);

    public void Dispose() {
        claude.Dispose();
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", configured);
    }

    // Claude keeps a folder's transcripts in a bucket named by the path, with all but letters and digits as '-'.
    static string Bucket(string folder) => Regex.Replace(folder, "[^a-zA-Z0-9]", "-");

    /// <summary>
    /// Each line is written as is when it is already a string, and otherwise serialized to one line
    /// of JSON. With no lines the file is empty, which is how the empty-transcript cases are built.
    /// The write time is set after writing, because writing the file would otherwise leave it at
    /// the current time. The id is returned so it can be compared with listed or resolved ids.
    /// </summary>
    string Write(string bucket, string id, DateTime written, params object[] lines) {
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(home, "projects", bucket)).FullName, id + ".jsonl");
        File.WriteAllLines(file, lines.Select(line => line as string ?? JsonSerializer.Serialize(line)));
        File.SetLastWriteTimeUtc(file, written);
        return id;
    }

    /// <summary>
    /// One user entry whose cwd is the folder, stored in that folder's bucket under a fresh GUID.
    /// </summary>
    string Chat(string folder, string text, DateTime written) =>
        Write(Bucket(folder), Guid.NewGuid().ToString(), written, new { type = "user", cwd = folder, message = new { content = text } });

    static JsonElement Request(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Shorthand for a launch in work with bypass off, so no permission flag is expected.
    /// </summary>
    LaunchCommand Resolve(string profile, string request) => ClaudeSessions.Resolve(profile, Request(request), work, false);

    [Fact]
    public void ListGivesTheFoldersTranscriptsNewestFirstWithTheirNames() {
        var folder = Path.Combine(work, "my app");
        var bucket = Bucket(folder);
        // Here a custom title is preceded and followed by AI titles and still wins. Its tab is
        // collapsed and its blanks are trimmed, which gives "Custom name".
        var custom = Write(bucket, Guid.NewGuid().ToString(), now.AddHours(-3),
            new { type = "user", cwd = folder, message = new { content = "first prompt" } },
            new { aiTitle = "AI name" }, new { customTitle = "  Custom\tname " }, new { aiTitle = "Later AI name" });
        // This one has only an AI title, so it is named by that title rather than by its first
        // prompt.
        var generated = Write(bucket, Guid.NewGuid().ToString(), now.AddHours(-2),
            new { type = "user", cwd = folder, message = new { content = "first prompt" } }, new { aiTitle = "AI name" });
        // Meta entries and prompts starting with '<' do not name a chat; the first other text block does.
        var prompted = Write(bucket, Guid.NewGuid().ToString(), now.AddHours(-1),
            new { type = "user", cwd = folder, isMeta = true, message = new { content = "meta text" } },
            new { type = "user", message = new { content = "<command-name>/clear</command-name>" } },
            new { type = "user", message = new { content = new object[] {
                new { type = "image" }, new { type = "text", text = "<ide_opened_file>" }, new { type = "text", text = "Fix the build" } } } });
        // An old transcript without a folder is offered when it sits in this folder's bucket.
        var old = Write(bucket, Guid.NewGuid().ToString(), now.AddHours(-4), new { type = "user", message = new { content = "old chat" } });
        // A custom title appended after the first 128 KiB is still read from the file's tail.
        var filler = JsonSerializer.Serialize(new { type = "assistant", text = new string('x', 1000) });
        // The 200 filler lines take roughly 1 KB each, about 200 KB in all, so the title lies well
        // past the first 128 KiB.
        var tail = Write(bucket, Guid.NewGuid().ToString(), now.AddHours(-5),
            [new { type = "user", cwd = folder, message = new { content = "long chat" } }, .. Enumerable.Repeat(filler, 200), new { customTitle = "Long one" }]);
        // Left out: another folder sharing the bucket, another bucket, a file not named by an id, an empty transcript.
        Write(bucket, Guid.NewGuid().ToString(), now, new { type = "user", cwd = Path.Combine(work, "my-app"), message = new { content = "other" } });
        // This chat goes to work's own bucket, which differs from the bucket of work/my app.
        Chat(work, "elsewhere", now);
        // The file is named "notes" rather than by a GUID, so it is not a transcript.
        Write(bucket, "notes", now, new { type = "user", cwd = folder, message = new { content = "notes" } });
        Write(bucket, Guid.NewGuid().ToString(), now);

        // The expected order follows the write times: prompted at −1h, then generated at −2h,
        // custom at −3h, old at −4h and tail at −5h. The trailing "/" on the folder still matches
        // the cwd written without it.
        Assert.Equal(
            [(prompted, "Fix the build"), (generated, "AI name"), (custom, "Custom name"), (old, "old chat"), (tail, "Long one")],
            ClaudeSessions.List(folder + "/").Select(choice => (choice.Id, choice.Name)));
        // UpdatedAt is the newest file's last-write time, given as a DateTimeOffset.
        Assert.Equal(new DateTimeOffset(now.AddHours(-1)), ClaudeSessions.List(folder)[0].UpdatedAt);

        // Claude cuts a long folder's bucket name to 200 characters and adds its own hash.
        var deep = Path.Combine(work, new string('x', 220));
        // The path's bucket is over 200 characters, so the file sits in its first 200 characters
        // plus a suffix. List has to find it by that prefix and confirm it by the cwd.
        var cut = Write(Bucket(deep)[..200] + "-1a2b3c", Guid.NewGuid().ToString(), now,
            new { type = "user", cwd = deep, message = new { content = "deep chat" } });
        Assert.Equal([(cut, "deep chat")], ClaudeSessions.List(deep).Select(choice => (choice.Id, choice.Name)));
    }

    [Fact]
    public void ResolveStartsANewChatResumesASavedOneAndOpensTheCloudPicker() {
        var saved = Chat(work, "Hello", now);
        var program = Path.Combine(claude.Folder, "claude.exe");

        // With bypass on, a fresh chat gets a new id in the hyphenated "D" form, passed with
        // --session-id. The permission flag comes last.
        var fresh = ClaudeSessions.Resolve("claude-new", Request("{}"), work, true);
        Assert.Equal(program, fresh.Executable);
        Assert.True(Guid.TryParseExact(fresh.SessionId, "D", out _));
        Assert.Equal(["--session-id", fresh.SessionId!, "--dangerously-skip-permissions"], fresh.Arguments);
        Assert.Null(fresh.SessionName);

        // A saved chat is found from any folder and resumed under its id in canonical form.
        var resumed = ClaudeSessions.Resolve("claude-resume", Request($$"""{"sessionId":"{{saved.ToUpperInvariant()}}"}"""), TestData.NewFolder(), false);
        Assert.Equal(["--resume", saved], resumed.Arguments);
        Assert.Equal((saved, "Hello"), (resumed.SessionId, resumed.SessionName));

        // A new chat under a chosen id that has no transcript yet starts with that id.
        var chosen = Guid.NewGuid().ToString();
        // The chosen id has no transcript, so it starts a new chat rather than a resume.
        Assert.Equal(["--session-id", chosen], Resolve("claude-new", $$"""{"sessionId":"{{chosen}}"}""").Arguments);

        // The cloud picker runs the same executable with --teleport, and bypass adds the same
        // trailing flag.
        var cloud = ClaudeSessions.Resolve("claude-resume", Request("""{"cloudPicker":true}"""), work, true);
        Assert.Equal(program, cloud.Executable);
        Assert.Equal(["--teleport", "--dangerously-skip-permissions"], cloud.Arguments);
        Assert.Equal(["--teleport"], Resolve("claude-resume", """{"cloudPicker":true}""").Arguments);
    }

    [Fact]
    public void ResolveRefusesWhatItCannotStart() {
        Assert.Throws<DirectoryNotFoundException>(() => ClaudeSessions.Resolve("claude-new", Request("{}"), Path.Combine(work, "gone"), false));
        // Only the hyphenated GUID form is accepted. An empty id, text that is not a GUID, and the
        // hyphen-free "N" form are all refused.
        Assert.Throws<ArgumentException>(() => Resolve("claude-resume", """{"sessionId":""}"""));
        Assert.Throws<ArgumentException>(() => Resolve("claude-new", """{"sessionId":"not-an-id"}"""));
        Assert.Throws<ArgumentException>(() => Resolve("claude-new", $$"""{"sessionId":"{{Guid.NewGuid():N}}"}"""));
        Assert.Throws<ArgumentException>(() => Resolve("claude-new", $$"""{"sessionId":"{{Guid.Empty}}"}"""));
        // An empty transcript counts as none.
        var empty = Write(Bucket(work), Guid.NewGuid().ToString(), now);
        // An existing but empty transcript is refused in the same way as an id that has no file at
        // all.
        Assert.Throws<FileNotFoundException>(() => Resolve("claude-resume", $$"""{"sessionId":"{{empty}}"}"""));
        Assert.Throws<FileNotFoundException>(() => Resolve("claude-resume", $$"""{"sessionId":"{{Guid.NewGuid()}}"}"""));
    }

    [Fact]
    public void GetActiveReadsTheRecordOfThisProcessStartOnly() {
        var pid = Environment.ProcessId;
        var started = Process.GetCurrentProcess().StartTime.ToFileTimeUtc();
        var id = Guid.NewGuid().ToString();
        // GetActive reads home/sessions/<pid>.json, with the pid written in invariant culture.
        var record = Path.Combine(Directory.CreateDirectory(Path.Combine(home, "sessions")).FullName, pid.ToString(CultureInfo.InvariantCulture) + ".json");
        // Overwrites the one record file with the given content, then reads it back. launched
        // defaults to now.
        ClaudeActivity? Active(object content, DateTime? launched = null) {
            File.WriteAllText(record, JsonSerializer.Serialize(content));
            return ClaudeSessions.GetActive(pid, launched ?? now);
        }

        // procStart matches this process's start as a FILETIME, so the record is accepted. The
        // newline in the name collapses to "My chat", and the trailing "/" of cwd is trimmed.
        Assert.Equal(new ClaudeActivity(id, "My chat", work),
            Active(new { pid, sessionId = id, procStart = started.ToString(CultureInfo.InvariantCulture), name = " My\nchat ", cwd = work + "/" }));
        // Without a process start, a record from up to two seconds before the launch is accepted.
        var at = new DateTimeOffset(now).ToUnixTimeMilliseconds();
        // startedAt is in Unix milliseconds. 1500 ms before the launch is inside the two-second
        // window. With no name, and a cwd that is not absolute, both come back null.
        Assert.Equal(new ClaudeActivity(id, null, null), Active(new { pid, sessionId = id, startedAt = at - 1500, cwd = "relative" }));

        // When procStart is present it must equal the process start, and a difference of one tick
        // rejects the record.
        Assert.Null(Active(new { pid, sessionId = id, procStart = (started + 1).ToString(CultureInfo.InvariantCulture) }));
        // 3000 ms before the launch is outside the two-second window.
        Assert.Null(Active(new { pid, sessionId = id, startedAt = at - 3000 }));
        // A record with neither procStart nor startedAt has nothing to tie it to this launch.
        Assert.Null(Active(new { pid, sessionId = id }));
        Assert.Null(Active(new { pid = pid + 1, sessionId = id, startedAt = at }));
        Assert.Null(Active(new { pid, sessionId = "not-an-id", startedAt = at }));
        // A record that cannot be parsed gives null rather than an exception.
        File.WriteAllText(record, "{ broken");
        Assert.Null(ClaudeSessions.GetActive(pid, now));
    }

    [Fact]
    public void HasConversationNeedsATranscriptWithTurns() {
        // A lone assistant entry counts as a turn, and the chat is found even when asked from an
        // unrelated folder. A transcript holding only a title has no turns.
        var chat = Write(Bucket(work), Guid.NewGuid().ToString(), now, new { type = "assistant", cwd = work });
        var titled = Write(Bucket(work), Guid.NewGuid().ToString(), now, new { customTitle = "Only a title", cwd = work });
        var elsewhere = TestData.NewFolder();
        Assert.True(ClaudeSessions.HasConversation(elsewhere, chat));
        Assert.False(ClaudeSessions.HasConversation(work, titled));
        Assert.False(ClaudeSessions.HasConversation(work, Guid.NewGuid().ToString()));
        Assert.False(ClaudeSessions.HasConversation(work, "not-an-id"));
    }
}
