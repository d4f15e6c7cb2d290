// Stand-in for the few System.Web members that the site calls: Mono's System.Web has no WebSocket support.
// AspNetHost, the stand-in for IIS, creates these for each request.
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace System.Web
{
    public abstract class HttpTaskAsyncHandler
    {
        public virtual bool IsReusable
        {
            get { return false; }
        }

        public abstract Task ProcessRequestAsync(HttpContext context);
    }

    public class HttpContext
    {
        internal HttpContext(bool isWebSocketRequest)
        {
            IsWebSocketRequest = isWebSocketRequest;
        }

        public bool IsWebSocketRequest { get; private set; }

        // Called back by the host with the accepted WebSocket once the handler's ProcessRequestAsync has ended, as IIS does.
        internal Func<WebSockets.AspNetWebSocketContext, Task> WebSocketFunc { get; private set; }

        public void AcceptWebSocketRequest(Func<WebSockets.AspNetWebSocketContext, Task> userFunc)
        {
            // This stub stores the function unchecked; System.Web throws for a null function or a
            // request that is not a WebSocket one.
            WebSocketFunc = userFunc;
        }
    }
}

namespace System.Web.WebSockets
{
    public class AspNetWebSocketContext
    {
        internal AspNetWebSocketContext(WebSocket webSocket)
        {
            WebSocket = webSocket;
        }

        public WebSocket WebSocket { get; private set; }
    }
}

namespace System.Web.UI
{
    public class Page
    {
    }
}
