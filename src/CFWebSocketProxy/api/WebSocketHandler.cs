/*
 * Bridges browser WebSocket clients to a backend proxy server. Each accepted socket gets a GUID
 * client id, is registered with WebSocketConnectionManager, and announces itself to the server
 * with an ONCONNECT ProxyMessage. Incoming text frames are decoded and joined until they form a
 * message containing braces, then forwarded as ONMESSAGE through the ProxyConnection for that
 * client id, either sent at once or queued on the connection while a send is under way. Close
 * frames and receive errors both end in OnClosed, which sends ONCLOSE unless onCloseServer has
 * already marked the handler shut down. Outbound text reaches the client through the public
 * SendMessageAsync, which blocks until each frame is written and then drains anything queued in
 * sendQ.
 */
using System;
using CFWebSocketProxy;
using System.Web;
using System.Web.WebSockets;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Threading;
using System.Text;
using System.Collections.Concurrent;
using System.IO;

/// <summary>
/// IsReusable is false, so each request gets its own instance and the instance fields (Socket,
/// clientId, sendQ, isShutdown) describe a single WebSocket connection, while the static fields are
/// shared by all of them.
/// </summary>
public class WebSocketHandler : HttpTaskAsyncHandler
{
    private static StreamWriter traceLogFile = null;

    private static CFWebSocketProxy.ProxyConnectionManager connectionMgr;

    /// <summary>
    /// The capacity comes from the configured queue size in the static constructor, and once that
    /// many items are held, BlockingCollection.Add blocks the caller until one is taken.
    /// </summary>
    internal static BlockingCollection<ProxyMessage> messageQ;

    /// <summary>
    /// This field is static, so every handler instance stores its latest outgoing send here before
    /// waiting on it.
    /// </summary>
    private static Task sendTask;

    /// <summary>
    /// A fresh GUID string is assigned per connection and used as the key in both connection
    /// managers and in every ProxyMessage sent for this client.
    /// </summary>
    private string clientId;

    private Task currentSendTask;

    /// <summary>
    /// Set only by onCloseServer, and it stops OnClosed from removing the connection or sending
    /// ONCLOSE to the server.
    /// </summary>
    private bool isShutdown;

    /// <summary>
    /// When set, every handler's receive loop stops at its next iteration check and then closes its
    /// socket through onCloseServer.
    /// </summary>
    public static bool errorInit;

    /// <summary>
    /// Holds outgoing text that arrives while currentSendTask is still running, and is also used as
    /// the lock object around that check and the drain.
    /// </summary>
    private ConcurrentQueue<String> sendQ = new ConcurrentQueue<String>();
    private static ProxyMessageWriter msgWriter;
 
    /// <summary>
    /// Runs once before the first handler is used, so all instances share a single logger setup,
    /// connection manager and bounded message queue.
    /// </summary>
    static WebSocketHandler()
    {
        errorInit = false;

        ProxyLogger.initializeLogger();
        connectionMgr = CFWebSocketProxy.ProxyConnectionManager.getConnectionManager();
       
        ConfigParser config = CFWebSocketProxy.ConfigParser.getConfigParser();
        messageQ = new BlockingCollection<CFWebSocketProxy.ProxyMessage>(config.getQSize());
    }

    public override bool IsReusable 
    { 
        get { return false; } 
    }

    public WebSocket Socket { get; set; }

    public override async Task ProcessRequestAsync(HttpContext httpContext)
    {
        // Moves the accept step onto a thread-pool task, and the WebSocket conversation itself
        // runs later in ProcessWebSocket.
        await Task.Run(() => Process(httpContext));
    }

    private void Process(HttpContext httpContext)
    {
        if (httpContext.IsWebSocketRequest)
        {
            httpContext.AcceptWebSocketRequest(ProcessWebSocket);
        }
    }

    private async Task ProcessWebSocket(AspNetWebSocketContext context)
    {
        // If the handshake did not leave the socket Open, nothing is registered and no ONCONNECT
        // is sent.
        if (context.WebSocket.State != WebSocketState.Open)
        {
            ProxyLogger.getLogger().log(ProxyLogger.LOG_DEBUG, "AcceptWebSocketRequest returned error ");
            return;
        }

        this.Socket = context.WebSocket;
        this.clientId = Guid.NewGuid().ToString();
        this.OnOpen();
        string incompleteMsg = null;
        // The decoder keeps state between calls, so a multi-byte UTF-8 character split across two
        // frames is still decoded correctly.
        Decoder decoder = Encoding.UTF8.GetDecoder();
        WebSocketConnectionManager.getConnectionManager().addConnectionObject(this.clientId, this);

        try
        {
            while (this.Socket != null && this.Socket.State == WebSocketState.Open && !errorInit)
            {
                // A message longer than 8192 bytes arrives over several receives, with
                // EndOfMessage false on all but the last, so partial text has to be carried in
                // incompleteMsg.
                ArraySegment<byte> buffer = new ArraySegment<byte>(new byte[8192]);
                WebSocketReceiveResult result = await this.Socket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);

                switch (result.MessageType)
                {
                    case WebSocketMessageType.Text:
                        char[] chars = new char[decoder.GetCharCount(buffer.Array, 0, result.Count)];
                        decoder.GetChars(buffer.Array, 0, result.Count, chars, 0);
                        string message = new string(chars);
                        ProxyLogger.getLogger().log(ProxyLogger.LOG_DEBUG, "Received message " + message);
                        if (traceLogFile != null)
                        {
                            traceLogFile.WriteLine(message);
                            traceLogFile.Flush();
                        }
                        if (incompleteMsg != null)
                        {
                            message = incompleteMsg + message;
                            incompleteMsg = null;
                        }
                        // Text is forwarded only at the end of a WebSocket message and only if it
                        // holds a brace pair. For example, frames "{\"a\":" and "1}" are joined
                        // into "{\"a\":1}" before being sent, while a final frame "abc" stays
                        // buffered and is prefixed to the next text received.
                        if (result.EndOfMessage && isCompleteMsg(message))
                        {
                            this.OnMessageReceived(message);
                        }
                        else
                        {
                            incompleteMsg = message;
                        }
                        break;
                    // After a Close frame the socket state is no longer Open, so the loop ends
                    // after OnClosed. Binary frames fall through the switch and are dropped.
                    case WebSocketMessageType.Close:
                        this.OnClosed();
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Websocket connection disconnected. ClientId : " + this.clientId);
            this.OnError(ex);
        }

        // onCloseServer is started without being awaited, so this method can return before the
        // close handshake finishes.
        if (errorInit)
        {
            this.onCloseServer();
        }
    }

    /// <summary>
    /// Checks only that each brace appears somewhere, not their order or balance, so "}{" counts as
    /// complete and "{\"a\":{" does not.
    /// </summary>
    private bool isCompleteMsg(String message)
    {
  
        if ((message.IndexOf("{") != -1) && (message.IndexOf("}") != -1))
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Returns null when the text ends with "}", and otherwise returns the tail from the last "{".
    /// For example, "{a}{b" gives "{b". Text with no "{" makes Substring throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    private string stripOfIncompleteMsgSegment(String msg)
    {
      
        if(msg.EndsWith("}"))
        {
            return null;
        }

         string im = msg.Substring(msg.LastIndexOf("{"));
         return im;
    }

    

    /// <summary>
    /// If the client id has no pooled connection, the message is dropped after logging. Exceptions
    /// are logged and swallowed, so callers such as OnOpen never see a failure.
    /// </summary>
    private void writeToServer(ProxyMessage msg)
    {
        try
        {
            
            ProxyConnection connection = ProxyConnectionManager.getConnectionManager().getConnection(msg.getClientId());
                
            if (connection == null)
            {
                ProxyLogger.getLogger().log(ProxyLogger.LOG_DEBUG, "Failed getting the connections from connectionpool.");
                return;
            }

            // While the connection reports a send in progress, the message joins that connection's
            // pending list instead of being written at once.
            if (connection.sendInitiated())
            {
                connection.addToClientsPendingMessages(msg);
            }
            else
            {
              connection.SendToServer(msg);
            }
        }
        catch(Exception e)
        {
            ProxyLogger.getLogger().log(ProxyLogger.LOG_DEBUG, "Error occured while writing message to server. Error:"+e.StackTrace);
        }
    }

    protected void OnOpen()
    {
        ProxyMessage readyMsg = new ProxyMessage(ProxyMessage.ONCONNECT, clientId);
        writeToServer(readyMsg);
    }

    protected void OnMessageReceived(string message)
    {
        ProxyMessage messageTosend = new ProxyMessage(ProxyMessage.ONMESSAGE, clientId, message);
        writeToServer(messageTosend);
    }

    protected void OnClosing(StringBuilder message)
    {
    }

    /// <summary>
    /// Removes the client from WebSocketConnectionManager before notifying the server, unless
    /// onCloseServer already ran for this handler.
    /// </summary>
    public void OnClosed()
    {
        if (!this.isShutdown)
        {
            WebSocketConnectionManager.getConnectionManager().removeConnectionObject(clientId);
            ProxyMessage messageTosend = new ProxyMessage(ProxyMessage.ONCLOSE, clientId);
            writeToServer(messageTosend);
        }
    }

    protected virtual void OnError(Exception ex)
    {
        ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Error occured at websocket channel. Client is disconnected. ClientId :" + clientId + "Error :"+ex.StackTrace);
        this.OnClosed();
    }

    public async Task onCloseServer()
    {
        // The flag is set before closing, so an OnClosed that follows the close does not send
        // ONCLOSE for a shutdown the server started.
        this.isShutdown = true;
        try
        {
            if (this.Socket != null)
            {
                await this.Socket.CloseOutputAsync(
                    WebSocketCloseStatus.NormalClosure, 
                    string.Empty, 
                    CancellationToken.None);
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public bool isOpen()
    {
        try
        {
            if (this.Socket == null)
            {
                return false;
            }
            if (this.Socket.State == WebSocketState.Open)
            {
                return true;
            }
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the whole buffer as one complete frame when the socket is Open, and only logs
    /// otherwise. Send exceptions are caught here, so they do not reach the caller.
    /// </summary>
    private async Task SendMessageAsync(
        ArraySegment<byte> message, 
        WebSocketMessageType messageType)
    {
        try
        {
            if (this.Socket != null && this.Socket.State == WebSocketState.Open)
            {
                await this.Socket.SendAsync(message, messageType, true, CancellationToken.None);
                
            }
            else
            {
                ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Cannot complete message write to client.");
            }
        }
        catch (Exception )
        {
            //For clients closing channel itself while server still sending messages.
            ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Cannot complete message write to client. Seems websocket connection is already closed by the client.");
        }      
                    
    }

    /// <summary>
    /// Despite its name, this method blocks the calling thread until the frame is written, and then
    /// sends any messages that were queued in the meantime.
    /// </summary>
    public void SendMessageAsync(string message, WebSocketMessageType messageType)
    {
        try
        {
            lock (sendQ)
            {
                // Queuing happens only while currentSendTask holds an unfinished task. Otherwise
                // the message is sent directly below.
                if (this.currentSendTask != null && !currentSendTask.IsCompleted)
                {
                    if(traceLogFile != null){
                    traceLogFile.WriteLine("Executing current Task. Adding message to sendQ. Message"+message);
                    traceLogFile.Flush();
                    }
                    ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO,"Adding msg to the sendingQ to client. Msg :" + message);
                    sendQ.Enqueue(message);
                    return;
                }
            }

            var buffer = new ArraySegment<byte>(
                Encoding.UTF8.GetBytes(message));
             ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Sending Message to client. Msg :" + message);
            sendTask =
            this.SendMessageAsync(buffer, WebSocketMessageType.Text);

            // Wait rethrows a task failure as an AggregateException, which the outer catch logs.
            sendTask.Wait();
            
            if (sendTask.IsFaulted)
            {
                ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Sending Message to client failed. Msg :" + sendTask.Exception);
                
            }
        
            // Each queued message is sent through a recursive call on the same thread. C# locks
            // are re-entrant, so the nested lock on sendQ does not deadlock.
            lock (sendQ)
            {
                String queuedMsg;

                while (!sendQ.IsEmpty)
                {
                    if (sendQ.TryDequeue(out queuedMsg))
                    {
                        ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Taking msg from sendingQ to client. Msg :" + queuedMsg);
                        if (queuedMsg != null)
                        {
                            this.SendMessageAsync(queuedMsg, WebSocketMessageType.Text);
                        }
                    }
                }
                this.currentSendTask = null;
            }
            
        }
        catch (Exception e)
        {
            ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Sending Message to client failed. Msg :" + e.Message);
          
        }
    }
}
