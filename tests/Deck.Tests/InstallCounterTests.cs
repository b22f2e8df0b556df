/*
 * Tests InstallCounter against a LocalServer that logs each request and answers with the status
 * field, with a clock whose Now can be moved. The opt-in, the install id and the last counted day
 * live in the shared Preferences, which the constructor and Dispose reset. A new Counter() stands
 * for a new session that still sees those saved preferences.
 */
using System.Net;
using Deck.Direct;
using Deck.Foundation;

namespace Deck.Tests;

public sealed class InstallCounterTests : IDisposable {
    /// <summary>
    /// Only GetUtcNow is overridden, so assigning Now moves the clock the counter sees.
    /// </summary>
    sealed class Clock(DateTimeOffset now) : TimeProvider {
        public DateTimeOffset Now = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Only three parts are posted: App gives "1.4.2" without its revision, and Windows gives
    /// "10.0.26100".
    /// </summary>
    static readonly Version App = new(1, 4, 2, 7), Windows = new(10, 0, 26100, 0);

    readonly LocalServer server;
    readonly HttpClient http = new();
    readonly List<string> posts = [];
    readonly Uri address;
    /// <summary>
    /// 22:30 at UTC−5 is 03:30 UTC on the following day, which is the day the first count records.
    /// </summary>
    readonly Clock clock = new(new DateTimeOffset(2031, 3, 1, 22, 30, 0, TimeSpan.FromHours(-5)));
    HttpStatusCode status = HttpStatusCode.NoContent;

    public InstallCounterTests() {
        // Records each request as "METHOD path type body" and answers with the current status.
        server = new LocalServer(request => {
            // posts is shared between the request handler and the test's assertions, so each add
            // is taken under its lock.
            using (var reader = new StreamReader(request.InputStream))
                lock (posts) posts.Add($"{request.HttpMethod} {request.Url!.AbsolutePath} {request.ContentType} {reader.ReadToEnd()}");
            return ((int)status, []);
        });
        address = new Uri(server.Address, "api/v1/installs");
        Preferences.Shared.CountInstallation = true;
        // Blank, so that the first send has to create an install id.
        Preferences.Shared.InstallId = "";
    }

    public void Dispose() {
        server.Dispose();
        http.Dispose();
        Preferences.Shared.CountInstallation = true;
    }

    /// <summary>
    /// The machine-id source returns null, so the install id does not come from a machine id.
    /// </summary>
    InstallCounter Counter() => new(http, new InstallCountSettings(), clock, address, () => null);

    [Fact]
    public async Task SendIfDueAsyncCountsOnceADay() {
        var counter = Counter();
        Assert.True(await counter.SendIfDueAsync(App, Windows));
        // The day is the UTC one.
        Assert.Equal("2031-03-02", Preferences.Shared.LastInstallCount);
        var install = Preferences.Shared.InstallId;
        Assert.True(InstallCounter.IsInstall(install));
        // The body carries the install id, the product, the platform and the shortened versions.
        Assert.Equal([$$"""POST /api/v1/installs application/json {"install":"{{install}}","product":"deck","platform":"windows","version":"1.4.2","os":"10.0.26100"}"""], posts);

        // Not again that day, in this session or the next.
        Assert.False(await counter.SendIfDueAsync(App, Windows));
        Assert.False(await Counter().SendIfDueAsync(App, Windows));
        clock.Now = clock.Now.AddDays(1);
        Assert.True(await counter.SendIfDueAsync(App, Windows));
        Assert.Equal(2, posts.Count);
        // The second day's post is identical to the first, so the install id is reused.
        Assert.Equal(posts[0], posts[1]);
    }

    [Fact]
    public async Task NothingIsSentWithCountingOff() {
        Preferences.Shared.CountInstallation = false;
        Assert.False(await Counter().SendIfDueAsync(App, Windows));
        Assert.Empty(posts);
    }

    [Fact]
    public async Task AFailedPostLeavesTheDayOpenForTheNextSession() {
        // Moving a year ahead makes the day one that earlier runs cannot already have counted in
        // the saved preferences.
        clock.Now = clock.Now.AddYears(1);
        status = HttpStatusCode.InternalServerError;
        var counter = Counter();
        Assert.False(await counter.SendIfDueAsync(App, Windows));
        // A rejected post does not record the day.
        Assert.NotEqual("2032-03-02", Preferences.Shared.LastInstallCount);
        // This session does not retry, but the next one does.
        status = HttpStatusCode.OK;
        // The same counter does not post again even after the server recovers, as the single
        // logged request shows.
        Assert.False(await counter.SendIfDueAsync(App, Windows));
        Assert.Single(posts);
        Assert.True(await Counter().SendIfDueAsync(App, Windows));
        Assert.Equal("2032-03-02", Preferences.Shared.LastInstallCount);

        // A server that cannot be reached is a failure, not an error.
        clock.Now = clock.Now.AddDays(1);
        // FreePort gives a port with nothing listening, so the connection fails. SendIfDueAsync
        // returns false instead of throwing and leaves the counted day alone.
        var closed = new InstallCounter(http, new InstallCountSettings(), clock, new Uri($"http://127.0.0.1:{LocalServer.FreePort()}/"), () => null);
        Assert.False(await closed.SendIfDueAsync(App, Windows));
        Assert.Equal("2032-03-02", Preferences.Shared.LastInstallCount);
    }

    [Fact]
    public void AMachineIdGivesTheSameInstallWhateverItsCase() {
        var settings = new InstallCountSettings();
        // The machine id is trimmed and lower-cased before the install is derived, and the product
        // is part of the derivation. Deriving it leaves the saved InstallId untouched, and a blank
        // machine id gives null.
        var install = InstallCounter.InstallFor(settings, () => " 6F3A0B2C-1D4E-4F50-8A6B-7C8D9E0F1A2B ");
        Assert.True(InstallCounter.IsInstall(install));
        Assert.Equal(install, InstallationId.From(InstallCounter.Product, "6f3a0b2c-1d4e-4f50-8a6b-7c8d9e0f1a2b"));
        Assert.NotEqual(install, InstallationId.From("other", "6f3a0b2c-1d4e-4f50-8a6b-7c8d9e0f1a2b"));
        Assert.Equal("", Preferences.Shared.InstallId);
        Assert.Null(InstallationId.From(InstallCounter.Product, " "));
    }
}
