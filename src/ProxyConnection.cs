/*
 * Wraps one pooled TCP connection to the server proxy and carries length-prefixed ProxyMessage
 * frames both ways through SocketAsyncEventArgs. Connect blocks until OnConnect fires, leaves the
 * connection idle, and OnConnect starts the receive loop. Received bytes are decoded, cut into
 * frames by ProxyMessage.parseProxyMessages and put on clientMsgSendQ, which the
 * ClientMessageWriter started in the constructor forwards to WebSocket clients. Outgoing messages
 * go through SendToServer. While the connection is busy, messages wait in pendingMsgToServer and
 * each OnSend completion sends the next one. ProxyConnectionManager and ProxyMessageWriter read
 * and set the state string, and socket errors mark it dirty.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.Concurrent;
using System.Net.Sockets;
namespace CFWebSocketProxy
{
    public sealed class ProxyConnection
    {

        /// <summary>
        /// Indexes into autoSendReceiveEvents: slot 0 is set by send completions, slot 1 by receive
        /// completions.
        /// </summary>
        private const int ReceiveOperation = 1, SendOperation = 0;
        private Socket clientSocket;
        private bool connected = false;
        private IPEndPoint hostEndPoint;
        private SocketAsyncEventArgs ioReceiveEventObj;
        /// <summary>
        /// Tail of received text that did not yet make a whole frame; it is prepended to the next
        /// read.
        /// </summary>
        private string incompleteMessage;
        /// <summary>
        /// A stateful decoder holds a UTF-8 sequence split across two reads and completes it on the
        /// next call.
        /// </summary>
        private Decoder decoder = Encoding.UTF8.GetDecoder();
        private bool isSendInitiated = false;
        private BlockingCollection<ProxyMessage> pendingMsgToServer;
        /// <summary>
        /// Shared by every receive on this connection, so each read yields at most 8192 bytes.
        /// </summary>
        private byte[] receiveBuffer = new byte[8192];
        private string state;        

        private String connectionId;
        /// <summary>
        /// Set by OnConnect so Connect can block until the asynchronous connect finishes.
        /// </summary>
        private AutoResetEvent autoConnectEvent = new AutoResetEvent(false);

        private AutoResetEvent[] autoSendReceiveEvents = new AutoResetEvent[]
		{   
			new AutoResetEvent(false),   
			new AutoResetEvent(false)
		};

        private BlockingCollection<ProxyMessage> clientMsgSendQ;
        private ClientMessageWriter msgWriter;

        public static String STATE_CONNECTED = "connected";
        public static String STATE_DIRTY = "dirty";
        public static String STATE_NOTCONNECTED = "notconnected";
        public static String STATE_IDLE = "idle";
        public static String STATE_BUSY = "busy";
        public static String STATE_SELECTED = "selected";

        public ProxyConnection(String connection_Id, String hostName, int port, long maxPacketSize, int qSize)
        {
            connectionId = connection_Id;
            // Both queues are bounded by qSize, so Add blocks once qSize messages are waiting.
            pendingMsgToServer = new BlockingCollection<ProxyMessage>(qSize);
            clientMsgSendQ = new BlockingCollection<ProxyMessage>(qSize);
            IPHostEntry hostEntry = Dns.GetHostEntry(hostName);
            IPAddress[] addressList = hostEntry.AddressList;
            // Uses the last address DNS returns for the host name, and the socket's address family
            // follows that address.
            hostEndPoint = new IPEndPoint(addressList[addressList.Length - 1], port);
            clientSocket = new Socket(hostEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            state = STATE_NOTCONNECTED;
            // Each connection starts its own writer thread that drains clientMsgSendQ.
            msgWriter = new ClientMessageWriter(clientMsgSendQ);
        }

        internal String getState()
        {
            return this.state;
        }

        internal void setState(String connState)
        {
            this.state = connState;
           
        }

        internal void Connect()
        {
            SocketAsyncEventArgs connectArgs = new SocketAsyncEventArgs();
            connectArgs.UserToken = this.clientSocket;
            connectArgs.RemoteEndPoint = this.hostEndPoint;
            connectArgs.Completed += new EventHandler<SocketAsyncEventArgs>(this.OnConnect);
            clientSocket.ConnectAsync(connectArgs);
            // Waits for OnConnect; the outcome is then read from connectArgs rather than from the
            // connected flag.
            this.autoConnectEvent.WaitOne();
            SocketError error = connectArgs.SocketError;
            if (error != SocketError.Success)
            {
                this.state = STATE_DIRTY;
                ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Unable to connector to server proxy port. Make sure websocket proxy is enabled at server.");
                // Failure leaves the connection dirty and surfaces as a SocketException, which
                // ProxyConnectionManager catches to signal ServerProxyMonitor.
                throw new SocketException((int)error);
            }

            ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Created connection. ConnectionId :" + connectionId);

            // Idle is the state ProxyConnectionManager looks for when binding a first client.
            state = STATE_IDLE;
        }

        internal void Disconnect()
        {
            clientSocket.Disconnect(false);
        }

        private void OnConnect(object sender, SocketAsyncEventArgs e)
        {
            // Set before anything else, so Connect resumes even though the rest of this handler
            // can block.
            this.autoConnectEvent.Set();
            if (e.SocketError == SocketError.Success)
            {
                this.connected = true;
                // initializeServerAsyncEvents waits on both the send and receive events, so this
                // completion thread stays there until one receive and one send have each
                // completed.
                initializeServerAsyncEvents();                
            }
            else
            {

                ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Unable to connector to server proxy port. Error code :" + e.SocketError);
            }
            
        }

        private void OnReceive(object sender, SocketAsyncEventArgs e)
        {
            // Registered on the same receive args as IOCompletionHandler, so each raised receive
            // completion also sets this slot.
            this.autoSendReceiveEvents[ReceiveOperation].Set();
        }

        private void OnSend(object sender, SocketAsyncEventArgs e)
        {
            this.autoSendReceiveEvents[SendOperation].Set();
            if (e.SocketError == SocketError.Success)
            {
                // Take blocks this completion thread until a message is pending, so the send chain
                // continues as soon as ProxyMessageWriter queues one.
                ProxyMessage pendingMsg = this.pendingMsgToServer.Take();
                if (pendingMsg != null)
                {
                    ProxyLogger.getLogger().log(ProxyLogger.LOG_DEBUG, "Taking message from pending write Q +" + pendingMsg.ToString());
                    SendToServer(pendingMsg);
                }
                
            }
            else
            {
                // A failed send marks the connection dirty, and ProxyConnectionManager stops
                // handing it out.
                state = STATE_DIRTY;
            }

        }

        private void IOCompletionHandler(object sender, SocketAsyncEventArgs e)
        {
            try
            {
                ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "IOCompletion invoked");
                // Zero bytes with success means the peer closed the stream, so that case falls to
                // the closed-connection branch below.
                if (e.SocketError == SocketError.Success && e.BytesTransferred > 0)
                {
                    if (e.LastOperation == SocketAsyncOperation.Receive)
                    {
                        
                        char[] chars = new char[decoder.GetCharCount(e.Buffer, 0, e.BytesTransferred)];
                        decoder.GetChars(e.Buffer, 0, e.BytesTransferred, chars, 0);
                        String msgStr = new String(chars);
                        ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Received Message from server. Msg : " + msgStr);
                        // Example: a read ending in "6;2;7;h" leaves that text here, and a
                        // following read of "i" joins it into the full frame "6;2;7;hi".
                        if (incompleteMessage != null)
                        {
                            msgStr = incompleteMessage + msgStr;
                        }

                        // Element 0 is the unfinished tail (or null) and element 1 the list of
                        // complete messages.
                        Object[] retVal = ProxyMessage.parseProxyMessages(msgStr);
                        incompleteMessage = (String)retVal[0];
                        ArrayList messages = (ArrayList)retVal[1];
                        foreach (ProxyMessage msg in messages)
                        {
                            // Add blocks when qSize messages are already waiting for the client
                            // writer thread.
                            clientMsgSendQ.Add(msg);
                        }

                        Socket s = e.UserToken as Socket;
                        // Restores the full buffer range before the next receive is posted.
                        e.SetBuffer(receiveBuffer, 0, receiveBuffer.Length);

                        if (s == null)
                        {
                            throw new Exception();
                        }

                        // ReceiveAsync returns false when it finished synchronously; Completed is
                        // then not raised, so the handler runs directly, recursing once per
                        // synchronous read.
                        if (!s.ReceiveAsync(e))
                        {
                            IOCompletionHandler(s, e);
                        }
                    }
                    else
                    {
                        ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Received last operation" + e.LastOperation);
                    }

                }
                else
                {
                     
                    ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Connection is closed. ConnectionId : " + connectionId + ".Reason :" + e.SocketError);              
                     //Server is down. Inform server monitor thread to attempt connection.
                     ServerProxyMonitor.monitorObj.Set();
                     // Marks the connection dirty and shuts the socket down.
                     this.ProcessError(e);
                    
                }
            }
            catch(Exception ex)
            {
                ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Received last operation" + ex.StackTrace);
            }
        }

        private void ProcessError(SocketAsyncEventArgs e)
        {
            Socket s = e.UserToken as Socket;
            state = STATE_DIRTY;
            // Shutdown errors are ignored, and the socket is closed only if it still reports
            // connected afterwards.
            if (s.Connected)
            {
                try
                {
                    s.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                   
                }
                finally
                {
                    if (s.Connected)
                    {
                        s.Close();
                    }
                }
            }

        }

      

        internal String initializeServerAsyncEvents()
        {
            
            // connected is set only by OnConnect after a successful connect.
            if (this.connected)
            {
                this.ioReceiveEventObj = new SocketAsyncEventArgs();
                this.ioReceiveEventObj.SetBuffer(receiveBuffer, 0, receiveBuffer.Length);
                this.ioReceiveEventObj.UserToken = this.clientSocket;
                this.ioReceiveEventObj.RemoteEndPoint = hostEndPoint;
                this.ioReceiveEventObj.Completed += new EventHandler<SocketAsyncEventArgs>(IOCompletionHandler);
                this.ioReceiveEventObj.Completed += new EventHandler<SocketAsyncEventArgs>(this.OnReceive);
                // Same synchronous-completion rule as in IOCompletionHandler: a false return means
                // Completed will not fire for this read.
                if (!this.clientSocket.ReceiveAsync(ioReceiveEventObj))
                {
                    IOCompletionHandler(clientSocket, ioReceiveEventObj);
                }
                // Blocks until both a send and a receive completion have set their events.
                WaitHandle.WaitAll(autoSendReceiveEvents);
                
                // Decodes whatever bytes the receive args last reported; OnConnect discards this
                // value.
                return Encoding.UTF8.GetString(ioReceiveEventObj.Buffer, ioReceiveEventObj.Offset, ioReceiveEventObj.BytesTransferred);
              
            }
            else
            {
                ProxyLogger.getLogger().log(ProxyLogger.LOG_DEBUG, "Connection is closed. ConnectionId : " + connectionId);                
                throw new SocketException((int)SocketError.NotConnected);
            }
        }

        /// <summary>
        /// Releases the wait handles and the socket; the class does not implement IDisposable, so
        /// nothing calls this automatically.
        /// </summary>
        public void Dispose()
        {
            this.autoConnectEvent.Close();
            this.autoSendReceiveEvents[SendOperation].Close();
            this.autoSendReceiveEvents[ReceiveOperation].Close();

            if (this.clientSocket.Connected)
            {
                this.clientSocket.Close();
            }

        }

      
        public void SendToServer(ProxyMessage msg)
        {
                if (this.connected)
                {
                    ProxyLogger.getLogger().log(ProxyLogger.LOG_DEBUG, "Sending message to server. Message :" + msg.getMessage());
                    
                    // The flag becomes true on the first send and is never cleared here;
                    // sendInitiated reports it.
                    if (!this.isSendInitiated)
                    {
                        this.isSendInitiated = true;
                    }

                    // The wire form comes from ProxyMessage.ToString, for example "6;2;7;hi".
                    byte[] buffer = Encoding.UTF8.GetBytes(msg.ToString());
                    // Fresh args per send, each with OnSend attached, which then pulls the next
                    // pending message.
                    SocketAsyncEventArgs sendArgs = new SocketAsyncEventArgs();
                    sendArgs.SetBuffer(buffer, 0, buffer.Length);
                    sendArgs.UserToken = clientSocket;
                    sendArgs.RemoteEndPoint = hostEndPoint;
                    sendArgs.Completed += new EventHandler<SocketAsyncEventArgs>(this.OnSend);
                    this.clientSocket.SendAsync(sendArgs);
                }
                else
                {
                    throw new SocketException((int)SocketError.NotConnected);
                }
            }

      

        /// <summary>
        /// Called by ProxyMessageWriter while the connection is busy; blocks once qSize messages
        /// are pending.
        /// </summary>
        internal void addToClientsPendingMessages(ProxyMessage msg)
        {
            pendingMsgToServer.Add(msg);
        }

        internal String getConnectionId()
        {
            return connectionId;
        }
        
        internal bool sendInitiated(){
                   return isSendInitiated;
           }
        
    }
}
