/*
 * Tests Profiles.Resolve, which turns a profile name and a JSON request into a LaunchCommand, and
 * SessionChoice.Label, which tidies a session title. FakePrograms writes empty files named after
 * the clients into a new folder and puts that folder first on PATH, so Resolve finds them there.
 * The test class owns one FakePrograms and restores PATH on Dispose. The Resolve helper parses the
 * request text and passes an empty string and false for the last two arguments.
 */
using System.Text.Json;
using Deck.Resources;

namespace Deck.Tests;

/// <summary>Puts a folder of empty programs with these names first on PATH until disposed.</summary>
sealed class FakePrograms : IDisposable {
    /// <summary>
    /// Captured at construction, so Dispose puts back exactly the earlier value, even when it was
    /// null.
    /// </summary>
    readonly string? path = Environment.GetEnvironmentVariable("PATH");
    public string Folder { get; } = TestData.NewFolder();

    public FakePrograms(params string[] names) {
        foreach (var name in names) File.WriteAllText(Path.Combine(Folder, name), "");
        // Prepending the folder means these files are found before any real client elsewhere on
        // PATH.
        Environment.SetEnvironmentVariable("PATH", Folder + Path.PathSeparator + path);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", path);
}

public sealed class ProfilesTests : IDisposable {
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own folder and PATH, and
    /// Dispose undoes it.
    /// </summary>
    readonly FakePrograms programs = new("ssh.exe", "sftp.exe", "scp.exe", "ftp.exe", "plink.exe");

    public void Dispose() => programs.Dispose();

    static LaunchCommand Resolve(string profile, string request) =>
        Profiles.Resolve(profile, JsonDocument.Parse(request).RootElement, "", false);

    /// <summary>
    /// The host is trimmed (" me@box " becomes "me@box"), a blank ftp host gives no arguments, and
    /// putty runs plink.exe with "-t" before the host.
    /// </summary>
    [Theory]
    [InlineData("ssh", """{"host":" me@box "}""", "ssh.exe", new[] { "me@box" })]
    [InlineData("sftp", """{"host":"box"}""", "sftp.exe", new[] { "box" })]
    [InlineData("scp", """{"source":"box:a.txt","destination":"b.txt"}""", "scp.exe", new[] { "box:a.txt", "b.txt" })]
    [InlineData("ftp", """{"host":"ftp.box"}""", "ftp.exe", new[] { "ftp.box" })]
    [InlineData("ftp", """{"host":"  "}""", "ftp.exe", new string[0])]
    [InlineData("putty", """{"host":"me@box"}""", "plink.exe", new[] { "-t", "me@box" })]
    public void ARemoteProfileRunsItsClientFromPath(string profile, string request, string program, string[] arguments) {
        var command = Resolve(profile, request);
        // The full path inside the test folder shows the client was found through PATH.
        Assert.Equal(Path.Combine(programs.Folder, program), command.Executable);
        Assert.Equal(arguments, command.Arguments);
    }

    [Fact]
    public void FieldsThatAreEmptyOrCouldBeReadAsOptionsAreRefused() {
        // Each request either lacks a field, gives a non-string, starts with "-" once trimmed ("
        // -d box"), or holds a control character such as BEL or a newline.
        foreach (var (profile, request) in new[] {
            ("ssh", "{}"),
            ("putty", """{"host":5}"""),
            ("sftp", """{"host":"-oProxyCommand=calc"}"""),
            ("ftp", """{"host":" -d box"}"""),
            ("ssh", """{"host":"box\u0007"}"""),
            ("scp", """{"source":"a","destination":"b\nc"}"""),
        })
            Assert.Throws<ArgumentException>(() => Resolve(profile, request));
        // The message names the field at fault.
        Assert.Contains(Strings.Web_FieldSource,
            Assert.Throws<ArgumentException>(() => Resolve("scp", """{"destination":"b"}""")).Message);
        Assert.Contains(Strings.Web_FieldDestination,
            Assert.Throws<ArgumentException>(() => Resolve("scp", """{"source":"a"}""")).Message);
    }

    [Fact]
    public void AnUnknownProfileOrAMissingClientIsRefused() {
        Assert.Throws<ArgumentException>(() => Resolve("telnet", """{"host":"box"}"""));
        // Without plink.exe on PATH, putty fails with FileNotFoundException, and the message names
        // the missing program.
        File.Delete(Path.Combine(programs.Folder, "plink.exe"));
        Assert.Contains("plink.exe",
            Assert.Throws<FileNotFoundException>(() => Resolve("putty", """{"host":"box"}""")).Message);
    }

    [Fact]
    public void ALabelIsOneTidyLineThatIsNotJustAnId() {
        // Tab, CR LF and runs of spaces become single spaces, the zero-width space and BEL are
        // dropped, and both ends are trimmed.
        Assert.Equal("Fix the login bug", SessionChoice.Label("  Fix\tthe \r\n login\u200B\u0007 bug "));
        Assert.Null(SessionChoice.Label(" \n "));
        Assert.Null(SessionChoice.Label("\u200B\u0001"));
        // Text that is nothing but a GUID, upper case and padded, gives no label.
        Assert.Null(SessionChoice.Label(" " + Guid.NewGuid().ToString().ToUpperInvariant()));
        // 140 characters stay whole; the ellipsis only stands for text that follows.
        var full = new string('a', 140);
        // Trailing spaces and a zero-width space add no text, so 140 characters come back whole; "
        // b" adds text, so the label is cut at 140 and gets "…".
        Assert.Equal(full, SessionChoice.Label(full + "  \u200B"));
        Assert.Equal(full + "…", SessionChoice.Label(full + " b"));
    }
}
