/*
 * Tests the update path against LocalServer. UpdateChecker turns the server's JSON into a status
 * and release, and UpdateNotifier stores or clears that release in Preferences.Shared.
 * UpdateAnnouncement.ShouldAnnounce decides when to alert. UpdateDownloader keeps a file only when
 * its length, SHA-256 and ECDSA P-256 signature all match. Answer builds a response for a given
 * version, and Signed describes an installer from the original bytes, so the served bytes can be
 * made to differ.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Deck.Direct;
using Deck.Foundation;

namespace Deck.Tests;

public class UpdateTests {
    const string Installer = "https://belsarel.com/deck/Deck-Setup.exe";

    /// <summary>
    /// The running version in the server's format, so an answer carrying it must read as up to
    /// date.
    /// </summary>
    static readonly string Running = UpdateNotifier.Format(UpdateNotifier.CurrentVersion);

    /// <summary>
    /// In this $$$ raw string only {{{ }}} are holes, so single braces stay literal JSON; the
    /// signature is Base64, which the tests expect back as bytes.
    /// </summary>
    static string Answer(string version) =>
        $$$"""{"version": "{{{version}}}", "critical": true, "installer": {"file": "{{{Installer}}}", "length": 3, "sha256": "ab", "signature": "AQID"}}""";

    [Fact]
    public async Task CheckAsync_FindsANewerReleaseAndItsInstaller() {
        using var server = new LocalServer(_ => (200, Encoding.UTF8.GetBytes(Answer("999.1"))));
        var check = await new UpdateChecker(new HttpClient(), server.Address).CheckAsync(UpdateNotifier.CurrentVersion, new Version(10, 0, 22631, 1), default);

        Assert.Equal(UpdateStatus.Available, check.Status);
        // "999.1" becomes Version(999, 1, 0, 0): missing parts are filled with zero.
        Assert.Equal(new Version(999, 1, 0, 0), check.Update!.Version);
        Assert.True(check.Update.Critical);
        var installer = check.Update.Installer!;
        Assert.Equal((new Uri(Installer), 3L, "ab"), (installer.File, installer.Length, installer.Sha256));
        Assert.Equal([1, 2, 3], installer.Signature);
        // The checker sends the product and platform as query parameters, which LastQuery exposes.
        Assert.Contains("product=deck&platform=windows", server.LastQuery);
    }

    [Fact]
    public async Task CheckAsync_TellsUpToDateFromFailedAndOffline() {
        // The lambda captures the answer variable, so each reassignment changes the next response
        // without restarting the server.
        var answer = (200, Encoding.UTF8.GetBytes(Answer(Running)));
        using var server = new LocalServer(_ => answer);
        var checker = new UpdateChecker(new HttpClient(), server.Address);
        async Task<UpdateStatus> Status() => (await checker.CheckAsync(UpdateNotifier.CurrentVersion, new Version(10, 0), default)).Status;

        Assert.Equal(UpdateStatus.UpToDate, await Status());
        // A 500 reads as Failed even though the body names a newer version; a non-JSON body and an
        // unparseable version are Failed too.
        answer = (500, Encoding.UTF8.GetBytes(Answer("999.1")));
        Assert.Equal(UpdateStatus.Failed, await Status());
        answer = (200, Encoding.UTF8.GetBytes("<html>"));
        Assert.Equal(UpdateStatus.Failed, await Status());
        answer = (200, Encoding.UTF8.GetBytes("""{"version": "soon"}"""));
        Assert.Equal(UpdateStatus.Failed, await Status());

        // Nothing listens on a FreePort port, so the connection is refused, which must read as
        // Offline rather than Failed.
        var nobody = new UpdateChecker(new HttpClient(), new Uri($"http://127.0.0.1:{LocalServer.FreePort()}/updates"));
        Assert.Equal(UpdateStatus.Offline, (await nobody.CheckAsync(UpdateNotifier.CurrentVersion, new Version(10, 0), default)).Status);
    }

    [Fact]
    public async Task NotifierCheck_StoresTheReleaseAndClearsItWhenUpToDate() {
        var answer = Answer("999.1");
        using var server = new LocalServer(_ => (200, Encoding.UTF8.GetBytes(answer)));
        var notifier = new UpdateNotifier(new UpdateChecker(new HttpClient(), server.Address), () => false);

        await notifier.CheckAsync(false);
        // The stored version has three parts ("999.1.0"), while the in-memory Version has four.
        Assert.Equal("999.1.0", Preferences.Shared.AvailableUpdate?.Version);
        var available = notifier.Available!;
        Assert.Equal(new Version(999, 1, 0, 0), available.Version);
        Assert.Equal(new Uri(Installer), available.Installer?.File);
        Assert.Equal([1, 2, 3], available.Installer!.Signature);

        answer = Answer(Running);
        await notifier.CheckAsync(false);
        Assert.Null(Preferences.Shared.AvailableUpdate);
        Assert.Null(notifier.Available);
        // An answer of Available without a release is stored as up to date, and the menu says so.
        Assert.Equal(UpdateNotifier.CheckResult(UpdateStatus.UpToDate), UpdateNotifier.CheckResult(UpdateStatus.Available));
    }

    [Fact]
    public void ShouldAnnounce_FollowsItsRules() {
        var now = DateTimeOffset.UtcNow;
        // Every case checks version "2.0.0" at the same instant; the arguments are critical, last
        // announced version, last alert (version, time) and whether this is the launch's first
        // check.
        bool Announce(bool critical, string? announced, (string, DateTimeOffset)? alert, bool first) =>
            UpdateAnnouncement.ShouldAnnounce("2.0.0", critical, announced, alert, first, now);

        // An ordinary release: until it was announced, whatever the launch.
        Assert.True(Announce(false, "1.9.0", null, false));
        Assert.False(Announce(false, "2.0.0", null, true));
        // A critical one: at each launch's first check, then once a day after its last alert.
        Assert.True(Announce(true, "2.0.0", ("2.0.0", now), true));
        // Worked numbers: an alert 23 hours ago holds the next one back, while 24 hours ago lets
        // it through.
        Assert.False(Announce(true, "2.0.0", ("2.0.0", now.AddHours(-23)), false));
        Assert.True(Announce(true, "2.0.0", ("2.0.0", now.AddHours(-24)), false));
        // An alert for another version, no alert at all, or an alert stamped two hours ahead never
        // holds a critical release back.
        Assert.True(Announce(true, "2.0.0", ("1.9.0", now), false));
        Assert.True(Announce(true, "2.0.0", null, false));
        Assert.True(Announce(true, "2.0.0", ("2.0.0", now.AddHours(2)), false));
    }

    [Fact]
    public async Task DownloadAsync_KeepsASignedFile() {
        // The random bytes make the body of the response and the input for the hash and signature
        // that Signed creates.
        var bytes = RandomNumberGenerator.GetBytes(200_000);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var server = new LocalServer(_ => (200, bytes));
        var progress = new LastProgress();

        var path = await new UpdateDownloader(new HttpClient(), key.ExportSubjectPublicKeyInfo())
            .DownloadAsync(Signed(server, bytes, key), TestData.NewFolder(), progress, default);

        Assert.Equal(bytes, File.ReadAllBytes(path));
        // The saved file takes its name from the URL's last segment, and the last progress report
        // is 1 for a finished download.
        Assert.Equal("Deck-Setup.exe", Path.GetFileName(path));
        Assert.Equal(1, progress.Value);
    }

    [Fact]
    public async Task DownloadAsync_RefusesAChangedOrWronglySignedFile() {
        var bytes = RandomNumberGenerator.GetBytes(1000);
        var served = bytes;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var server = new LocalServer(_ => (200, served));
        var folder = TestData.NewFolder();
        var downloader = new UpdateDownloader(new HttpClient(), key.ExportSubjectPublicKeyInfo());

        // A copy with one bit flipped at index 500 keeps the length but breaks the hash.
        served = bytes.ToArray();
        served[500] ^= 1;
        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(Signed(server, bytes, key), folder, new LastProgress(), default));
        // One extra byte breaks the length the description promises.
        served = bytes.Concat(new byte[] { 0 }).ToArray();
        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(Signed(server, bytes, key), folder, new LastProgress(), default));
        served = bytes;
        // The right bytes signed by another key fail the signature check against the downloader's
        // public key.
        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(Signed(server, bytes, other), folder, new LastProgress(), default));
        // No refused download leaves a file behind in the folder.
        Assert.Empty(Directory.GetFiles(folder));
    }

    static UpdateInstaller Signed(LocalServer server, byte[] bytes, ECDsa key) =>
        new(new Uri(server.Address, "Deck-Setup.exe"), bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)), key.SignData(bytes, HashAlgorithmName.SHA256));

    /// <summary>
    /// Keeps only the most recent reported value, which is all the tests check.
    /// </summary>
    sealed class LastProgress : IProgress<double> {
        public double Value;
        public void Report(double value) => Value = value;
    }
}
