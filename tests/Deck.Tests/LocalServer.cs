/*
 * Serves HTTP on a free loopback port from a background loop that, for each request, records the
 * query string, asks the supplied function for a status and body at that moment, and writes them
 * back. FreePort picks the port before the listener starts, so the address is known up front.
 * Disposing closes the listener, which makes the pending wait throw and ends the loop inside the
 * empty catch.
 */
using System.Net;
using System.Net.Sockets;

namespace Deck.Tests;

/// <summary>Answers every request on 127.0.0.1 with what <c>answer</c> gives at that moment.</summary>
sealed class LocalServer : IDisposable {
    readonly HttpListener _listener = new();
    public Uri Address { get; }
    public string LastQuery { get; private set; } = "";

    public LocalServer(Func<HttpListenerRequest, (int Status, byte[] Body)> answer) {
        Address = new Uri($"http://127.0.0.1:{FreePort()}/");
        _listener.Prefixes.Add(Address.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(async () => {
            try {
                while (true) {
                    var context = await _listener.GetContextAsync();
                    // Overwritten on every request, so only the latest query is kept, including
                    // its leading "?".
                    LastQuery = context.Request.Url!.Query;
                    var (status, body) = answer(context.Request);
                    context.Response.StatusCode = status;
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            } catch (Exception) { }
        });
    }

    /// <summary>A port on 127.0.0.1 that nothing listens on now.</summary>
    public static int FreePort() {
        // Port 0 lets the operating system choose an unused port, which is read back and then
        // released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
