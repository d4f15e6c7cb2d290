// Stand-in for IIS: serves the site in its own folder (the base directory) on 127.0.0.1.
// It reads web.config's handler registrations (system.webServer/handlers/add: path and type), creates a new
// handler for each request at a registered path and calls its ProcessRequestAsync; a WebSocket request that the
// handler accepts is answered with the upgrade and handed on as a server WebSocket (Mono's WebSocket.CreateFromStream).
// Any other path answers 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.WebSockets;
using System.Xml.Linq;

public static class AspNetHost
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
        TcpListener listener = Start(port);
        Console.WriteLine("Serving " + AppDomain.CurrentDomain.BaseDirectory + " on http://127.0.0.1:" +
            ((IPEndPoint)listener.LocalEndpoint).Port + "/");
        Thread.Sleep(Timeout.Infinite);
    }

    // Starts serving the site on the port (0: any free one) and returns the listener.
    private static TcpListener Start(int port)
    {
        string webConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web.config");
        Dictionary<string, Type> handlers = XDocument.Load(webConfig).Descendants("handlers").Elements("add")
            .ToDictionary(a => (string)a.Attribute("path"), a => Type.GetType((string)a.Attribute("type"), true),
                StringComparer.OrdinalIgnoreCase);
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                Task serving = Serve(client, handlers);
            }
        });
        return listener;
    }

    private static async Task Serve(TcpClient client, Dictionary<string, Type> handlers)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                string[] head = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
                // Paths match only whole, with no wildcards, unlike IIS handler paths.
                string path = head[0].Split(' ')[1].Split('?')[0].TrimStart('/');
                Dictionary<string, string> headers = head.Skip(1).Where(l => l.Contains(":"))
                    .ToDictionary(l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim(),
                        StringComparer.OrdinalIgnoreCase);
                Type handlerType;
                if (!handlers.TryGetValue(path, out handlerType))
                {
                    Write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }

                string key;
                headers.TryGetValue("Sec-WebSocket-Key", out key);
                HttpContext context = new HttpContext(key != null);
                HttpTaskAsyncHandler handler = (HttpTaskAsyncHandler)Activator.CreateInstance(handlerType);
                await handler.ProcessRequestAsync(context);
                if (context.WebSocketFunc == null)
                {
                    // Whatever the handler produces is never sent: every request that is not a
                    // WebSocket gets an empty 200.
                    Write(stream, "HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }

                string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(
                    Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                    "Sec-WebSocket-Accept: " + accept + "\r\n\r\n");
                using (WebSocket webSocket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.Zero))
                {
                    await context.WebSocketFunc(new AspNetWebSocketContext(webSocket));
                    if (webSocket.State == WebSocketState.CloseReceived)
                    {
                        // The client closed: answer its close before the connection ends.
                        await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                    }
                }
            }
            catch (Exception e)
            {
                // A failing request is only logged and its connection closed; IIS would answer
                // 500.
                Console.Error.WriteLine("Request failed: " + e.Message);
            }
        }
    }

    // Reads the request line and headers byte by byte, so that no byte of a WebSocket that follows is taken.
    private static string ReadHead(Stream stream)
    {
        StringBuilder head = new StringBuilder();
        while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
        {
            int b = stream.ReadByte();
            if (b == -1)
            {
                throw new IOException("Connection closed before the request's headers ended.");
            }
            head.Append((char)b);
        }
        return head.ToString();
    }

    private static void Write(Stream stream, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }
}
