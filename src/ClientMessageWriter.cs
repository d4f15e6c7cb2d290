/*
 * Runs a background thread that delivers messages coming back from the server proxy to WebSocket
 * clients. The constructor starts the thread at once. It takes each ProxyMessage from the queue
 * its ProxyConnection fills, looks up the client's WebSocketHandler and sends the message body as
 * text. It stops once the queue is completed and empty.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using System.Net.WebSockets;
namespace CFWebSocketProxy
{
    public class ClientMessageWriter
    {
        private Thread monitorThread;
        private BlockingCollection<ProxyMessage> sendMsgQ;
        private BlockingCollection<int> sendMsgQ1;

        public ClientMessageWriter(BlockingCollection<ProxyMessage> msgQ)
        {
            sendMsgQ = msgQ;
            monitorThread = new Thread(new ThreadStart(this.run));
            monitorThread.Start();
        }

        private void run()
        {
            while (!sendMsgQ.IsCompleted)
            {
                ProxyMessage msg = sendMsgQ.Take();
                WebSocketConnectionManager mgr = WebSocketConnectionManager.getConnectionManager();
                String id = msg.getClientId();
                WebSocketHandler context = mgr.getConnectionObject(id);
                // A message for a client with no registered handler, such as one already removed
                // from the registry, is logged and dropped.
                if (context == null)
                {
                    ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "WebSocket handler is not available");
                    continue;
                }

                context.SendMessageAsync(msg.getMessage(), WebSocketMessageType.Text);
            }
        }
    }
}
