/*
 * Runs one background thread that takes messages from the shared WebSocketHandler.messageQ and
 * forwards each to the server proxy. It sends over the ProxyConnection bound to the message's
 * client. On a busy connection the message joins that connection's pending queue, which
 * ProxyConnection.OnSend drains. A selected or idle connection is marked busy and sends directly.
 * close() completes the queue so the loop ends.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;

namespace CFWebSocketProxy
{
    public class ProxyMessageWriter
    {
        private Thread writeMessageMonitor;

        public ProxyMessageWriter()
        {
            initializeWriteMessageMonitor();
        }

        private void run()
        {
            try
            {
                while (!WebSocketHandler.messageQ.IsCompleted)
                {
                    // Take blocks until a message arrives. After CompleteAdding it throws
                    // InvalidOperationException once the queue is empty, and the catch below ends
                    // the thread.
                    ProxyMessage msg = WebSocketHandler.messageQ.Take();
                    writeMessage(msg);
                }
            }
            catch (Exception e)
            {
                e.StackTrace.ToString();
            }
        }

        private void initializeWriteMessageMonitor()
        {
            ProxyLogger.getLogger().log(ProxyLogger.LOG_DEBUG, "Initializing the MessageWriter thread.");
            writeMessageMonitor = new Thread(new ThreadStart(this.run));
            writeMessageMonitor.Start();
        }

        private void writeMessage(ProxyMessage msg)
        {
            try
            {
                
               ProxyConnection connection = ProxyConnectionManager.getConnectionManager().getConnection(msg.getClientId());
               if (connection == null)
                {
                    ProxyLogger.getLogger().log(ProxyLogger.LOG_DEBUG, "Failed getting the connections from connectionpool.");
                    return;
                }

               // The state is checked and changed under a lock on the connection, so two callers
               // using this lock cannot both see it free and both send.
               lock(connection)
               {
                    if (connection.getState() == ProxyConnection.STATE_BUSY)
                    {
                        connection.addToClientsPendingMessages(msg);
                        ProxyLogger.getLogger().log(ProxyLogger.LOG_DEBUG, "Adding message to pending message queue from client. Message : " + msg + ". ConnectionId :" + connection.getConnectionId());
                    }
                    else if (connection.getState() == ProxyConnection.STATE_SELECTED || connection.getState() == ProxyConnection.STATE_IDLE)
                    {
                        connection.setState(ProxyConnection.STATE_BUSY);
                        // Records the binding again; an existing one for this client is left as it
                        // is.
                        ProxyConnectionManager.getConnectionManager().updateClientMaps(msg.getClientId(), connection);
                        ProxyLogger.getLogger().log(ProxyLogger.LOG_DEBUG, "Writing message to CF.: " + msg + ". ConnectionId :" + connection.getConnectionId());
                        connection.SendToServer(msg);
                    }
                }
            }
            catch (Exception e)
            {
                // The exception, for example a NotConnected SocketException from SendToServer, is
                // discarded along with the message.
                e.StackTrace.ToString();
            }

        }

        public void close()
        {
            WebSocketHandler.messageQ.CompleteAdding();
        }
    }
}
