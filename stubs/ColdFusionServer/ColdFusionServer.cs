// Stand-in for the ColdFusion server: listens on 127.0.0.1 at the port on its command line (8610 when none is
// given) for the proxy's pool connections and speaks the proxy's framing (LEN;TYPE;clientId[;body]).
// It keeps the connected clients (1: connect, 4: close) and sends each client's message (2) to every connected
// client as LEN;3;clientId;body, on the connection that the client's frames came over: one channel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public static class ColdFusionServer
{
    private static readonly Dictionary<string, Stream> clients = new Dictionary<string, Stream>();

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8610;
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("ColdFusion stand-in listening on 127.0.0.1:" + port);
        while (true)
        {
            TcpClient connection = listener.AcceptTcpClient();
            new Thread(() => Serve(connection)).Start();
        }
    }

    private static void Serve(TcpClient connection)
    {
        using (connection)
        {
            Stream stream = connection.GetStream();
            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] buffer = new byte[8192];
            char[] chars = new char[buffer.Length + 1];
            string pending = "";
            int count;
            try
            {
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending += new string(chars, 0, decoder.GetChars(buffer, 0, count, chars, 0));
                    int end;
                    while ((end = pending.IndexOf(';')) != -1)
                    {
                        int length = int.Parse(pending.Substring(0, end));
                        if (pending.Length <= end + length)
                        {
                            break;
                        }
                        Handle(pending.Substring(end + 1, length).Split(new[] { ';' }, 3), stream);
                        pending = pending.Substring(end + 1 + length);
                    }
                }
            }
            catch (IOException)
            {
            }
            lock (clients)
            {
                foreach (string clientId in clients.Where(c => c.Value == stream).Select(c => c.Key).ToList())
                {
                    clients.Remove(clientId);
                }
            }
        }
    }

    private static void Handle(string[] frame, Stream stream)
    {
        lock (clients)
        {
            switch (frame[0])
            {
                case "1":
                    clients[frame[1]] = stream;
                    break;
                case "2":
                    foreach (KeyValuePair<string, Stream> client in clients)
                    {
                        string body = "3;" + client.Key + ";" + frame[2];
                        byte[] bytes = Encoding.UTF8.GetBytes(body.Length + ";" + body);
                        try
                        {
                            client.Value.Write(bytes, 0, bytes.Length);
                        }
                        catch (IOException)
                        {
                        }
                    }
                    break;
                case "4":
                    clients.Remove(frame[1]);
                    break;
            }
        }
    }
}
