/*
 * Runs the site under its host in a separate process, with a ServerListener on the configured
 * server port, and drives it through real WebSocket clients. One test relays a client's connect, a
 * message split over frames, a reply from the server and a close. The other stops the server,
 * expects the client to be closed, then restarts it and waits for the pool to reconnect before a
 * new client is relayed. Both tests share one fixture, so the second sees the site that the first
 * has used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CFWebSocketProxy;
using Xunit;

// The site started by its host in a process of its own (the handler's state is static: one pool a process),
// with the test's own listener on the configured port for the server.
public sealed class SiteFixture : IDisposable
{
    /// <summary>
    /// Listens on the port read from the proxy's config, the same port the site's pool connects to.
    /// </summary>
    public readonly ServerListener Server = new ServerListener(ConfigParser.getConfigParser().getPort());
    private readonly Process host;
    private readonly string sitePort;

    public SiteFixture()
    {
        Server.Start();
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AspNetHost.exe");
        // Port 0 lets the host take any free port; its first output line names that port as
        // "...:PORT/".
        host = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" 0") { UseShellExecute = false, RedirectStandardOutput = true });
        sitePort = Regex.Match(host.StandardOutput.ReadLine(), @":(\d+)/").Groups[1].Value;
    }

    public async Task<ClientWebSocket> Connect()
    {
        ClientWebSocket client = new ClientWebSocket();
        // The host looks up "api/WebSocketHandler" among web.config's handler paths; any other
        // path gets 404 and the connect fails.
        await client.ConnectAsync(new Uri("ws://127.0.0.1:" + sitePort + "/api/WebSocketHandler"), CancellationToken.None);
        return client;
    }

    public void Dispose()
    {
        // The host process is killed first, and only then are the server's connections closed.
        host.Kill();
        Server.Stop();
    }
}

public class WebSocketHandlerTests : IClassFixture<SiteFixture>
{
    /// <summary>
    /// 38 is "1;" (2 characters) plus a 36-character id of hex digits and dashes; group 1 captures
    /// the id.
    /// </summary>
    private const string ConnectFrame = @"38;1;([-0-9a-f]{36})";
    private readonly SiteFixture site;

    public WebSocketHandlerTests(SiteFixture site)
    {
        this.site = site;
    }

    private static ArraySegment<byte> Bytes(string text)
    {
        return new ArraySegment<byte>(Encoding.UTF8.GetBytes(text));
    }

    // What the client receives next: a text message, or null for a close.
    private static async Task<string> Receive(ClientWebSocket client)
    {
        byte[] buffer = new byte[8192];
        // Gives up after 20 seconds through the token rather than waiting forever.
        WebSocketReceiveResult result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(20000).Token);
        return result.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    [Fact]
    public async Task RelaysAClientsConnectMessageAndCloseToTheServerAndTheServersFrameBack()
    {
        ClientWebSocket client = await site.Connect();
        string id = site.Server.WaitFor(ConnectFrame, out NetworkStream server).Groups[1].Value;

        // One text message sent as two WebSocket frames; the server must see it joined into one
        // body.
        await client.SendAsync(Bytes("{\"text\":\"hel"), WebSocketMessageType.Text, false, CancellationToken.None);
        await client.SendAsync(Bytes("lo\"}"), WebSocketMessageType.Text, true, CancellationToken.None);
        string json = "{\"text\":\"hello\"}";
        // LEN = id + json + 3 for "2;" and the ";" between them: a 36-character id and the
        // 16-character json give 55.
        site.Server.WaitFor(Regex.Escape((id.Length + json.Length + 3) + ";2;" + id + ";" + json), out server);

        // Braces already in the first frame, and a character whose two UTF-8 bytes fall in two frames.
        byte[] bytes = Encoding.UTF8.GetBytes("{\"text\":{},\"more\":\"caf\u00e9\"}");
        // The first 22 bytes run up to "caf", so cutting at 23 splits the two UTF-8 bytes of the é
        // between the frames.
        await client.SendAsync(new ArraySegment<byte>(bytes, 0, 23), WebSocketMessageType.Text, false, CancellationToken.None);
        await client.SendAsync(new ArraySegment<byte>(bytes, 23, bytes.Length - 23), WebSocketMessageType.Text, true, CancellationToken.None);
        site.Server.WaitFor(Regex.Escape(";2;" + id + ";" + Encoding.UTF8.GetString(bytes)), out server);

        // Written on the connection that carried this client's connect frame, as a type 3 message
        // addressed to the client's id.
        string frame = "3;" + id + ";{\"reply\":1}";
        bytes = Encoding.UTF8.GetBytes(frame.Length + ";" + frame);
        server.Write(bytes, 0, bytes.Length);
        Assert.Equal("{\"reply\":1}", await Receive(client));

        await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
        // The client's close is expected to reach the server as a type 4 frame with the same id.
        site.Server.WaitFor("38;4;" + id, out server);
    }

    [Fact]
    public async Task ClosesTheClientsWhenTheServerGoesAwayAndRelaysANewClientOnceItIsBack()
    {
        ClientWebSocket client = await site.Connect();
        string id = site.Server.WaitFor(ConnectFrame, out NetworkStream server).Groups[1].Value;

        // Stop closes every pool connection, and the site is expected to close the open client in
        // turn.
        site.Server.Stop();
        Assert.Null(await Receive(client));
        // Connecting while the server is down is expected to succeed.
        ClientWebSocket whileDown = await site.Connect();

        site.Server.Start();
        int poolSize = ConfigParser.getConfigParser().getConnectionPoolSize();
        // Waits until the site has opened as many connections as the configured pool size on the
        // restarted listener.
        ServerListener.Eventually(() => site.Server.Connections == poolSize, 30, "the pool was not rebuilt");
        ClientWebSocket again = await site.Connect();
        // Stop cleared the old connections' text, so this match comes from a connect frame sent
        // after the restart, and its id must differ from the first client's.
        Assert.NotEqual(id, site.Server.WaitFor(ConnectFrame, out server).Groups[1].Value);
    }
}
