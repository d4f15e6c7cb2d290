using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

// The test's own TcpListener standing for the ColdFusion server: it keeps what each pool connection sends.
public sealed class ServerListener
{
    private readonly int port;
    /// <summary>
    /// Each accepted client paired with all the text it has sent; the list's lock also guards every
    /// StringBuilder, since Read appends and WaitFor reads under it.
    /// </summary>
    private readonly List<KeyValuePair<TcpClient, StringBuilder>> connections = new List<KeyValuePair<TcpClient, StringBuilder>>();
    /// <summary>
    /// Replaced by each Start, so Stop acts on the latest listener.
    /// </summary>
    private TcpListener listener;

    public ServerListener(int port)
    {
        this.port = port;
    }

    public int Connections
    {
        get { lock (connections) return connections.Count; }
    }

    public void Start()
    {
        // The site's monitor binds the port for a moment to see whether the server holds it: try again meanwhile.
        Eventually(() =>
        {
            try
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }, 5, "port " + port + " stays busy");
        // The accept loop keeps its own listener, so a later Start's new listener does not change
        // the object this loop accepts on.
        TcpListener accepting = listener;
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client = await accepting.AcceptTcpClientAsync();
                StringBuilder text = new StringBuilder();
                lock (connections) connections.Add(new KeyValuePair<TcpClient, StringBuilder>(client, text));
                // One reading task per connection, not awaited; it ends when the peer closes or
                // Stop closes the client.
                Task reading = Task.Run(() => Read(client, text));
            }
        });
    }

    private void Read(TcpClient client, StringBuilder text)
    {
        byte[] buffer = new byte[8192];
        try
        {
            int count;
            // Read gives 0 when the peer closes; closing the client makes it throw instead, and
            // the catch then ends the loop quietly.
            while ((count = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
            {
                lock (connections) text.Append(Encoding.UTF8.GetString(buffer, 0, count));
            }
        }
        catch (Exception)
        {
        }
    }

    // Closes every connection and stops listening.
    public void Stop()
    {
        listener.Stop();
        lock (connections)
        {
            // Clearing the list also drops the text already received, so later WaitFor calls see
            // only connections made after a new Start.
            connections.ForEach(c => c.Key.Close());
            connections.Clear();
        }
    }

    // Waits for what a connection received to match the pattern; gives that connection's stream.
    public Match WaitFor(string pattern, out NetworkStream stream)
    {
        Match match = null;
        NetworkStream found = null;
        Eventually(() =>
        {
            lock (connections)
            {
                foreach (KeyValuePair<TcpClient, StringBuilder> c in connections)
                {
                    // The pattern is matched against everything a connection has received, not
                    // only new data, and the first matching connection in accept order wins.
                    match = Regex.Match(c.Value.ToString(), pattern);
                    if (match.Success)
                    {
                        found = c.Key.GetStream();
                        return true;
                    }
                }
                return false;
            }
        }, 20, "no frame matching " + pattern);
        stream = found;
        return match;
    }

    /// <summary>
    /// Polls the condition every 50 ms and throws the failure text only after a check that fails
    /// past the deadline, so the condition is always tried at least once.
    /// </summary>
    public static void Eventually(Func<bool> condition, int seconds, string failure)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException(failure);
            }
            Thread.Sleep(50);
        }
    }
}
