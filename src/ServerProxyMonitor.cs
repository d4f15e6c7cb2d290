/*
 * Background watchdog for the server proxy port. monitorProxyServer starts one thread, which first
 * waits in pollServerSocket until the port is taken. It then blocks on monitorObj, which
 * ProxyConnection and ProxyConnectionManager set when a connection fails. Each signal disconnects
 * every WebSocket client and polls again. Once the port is taken again, the connection pool is
 * rebuilt.
 */
using System;
using System.Net;
using System.Threading;
using System.Net.Sockets;
namespace CFWebSocketProxy
{
    internal sealed class ServerProxyMonitor
    {
        /// <summary>
        /// One Set releases one WaitOne, and several Sets before a wait count as one.
        /// </summary>
        public static AutoResetEvent monitorObj = new AutoResetEvent(false);
        private static Thread monitorThread;
        private static bool reConnect = false;
        private static string host;
        private static int port;

        internal static void monitorProxyServer(String srvHost, int srvPort)
        {
            host = srvHost;
            port = srvPort;
            monitorThread = new Thread(new ThreadStart(ServerProxyMonitor.run));
            monitorThread.Start();
        }

        private static void run()
        {
            IPHostEntry hostEntry = Dns.Resolve(host);
            IPAddress ipAddress = hostEntry.AddressList[0];
            IPEndPoint ipEnd = new IPEndPoint(ipAddress, port);
            Socket socket = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            while (true)
            {
                pollServerSocket(host, port);
                monitorObj.WaitOne();
                reConnect = true;
                WebSocketConnectionManager.getConnectionManager().disconnectAllClients();
                
            }
        }

        private static void pollServerSocket(String host, int port)
        {           
            try
            {
                // Every 10 seconds this binds and releases a listener on host:port. The loop
                // continues while binding succeeds and ends at the first SocketException,
                // typically once another process listens on that port.
                while (true)
                {
                       IPHostEntry hostEntry = Dns.Resolve(host);
                       IPAddress ipAddress = hostEntry.AddressList[0];
                       TcpListener listener = new TcpListener(ipAddress, port);
                       listener.Start();
                       listener.Stop();
                       Thread.Sleep(10000);
                }
            }
            catch (SocketException)
            {                
                // reConnect is false on the first pass, so startup only waits; later passes
                // rebuild the pool.
                if (reConnect)
                {
                    // Clears signals raised while the server was down so the next WaitOne waits
                    // for a new failure.
                    monitorObj.Reset();
                    ProxyConnectionManager.getConnectionManager().reinitializeConnectionManager();
                }
            }
        }
    }

}
