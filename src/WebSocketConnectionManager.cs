/*
 * Process-wide registry that maps client ids to their WebSocketHandler and is created eagerly with
 * the class. ClientMessageWriter looks handlers up here to deliver server messages.
 * ServerProxyMonitor calls disconnectAllClients when the server proxy connection is lost.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;


public class WebSocketConnectionManager
    {

        private static WebSocketConnectionManager connectionMgrInstance = new WebSocketConnectionManager();
        private ConcurrentDictionary<String, WebSocketHandler> websocketConnections;

        public static WebSocketConnectionManager getConnectionManager()
        {
            return connectionMgrInstance;
        }

        private WebSocketConnectionManager()
        {
            websocketConnections = new ConcurrentDictionary<String, WebSocketHandler>();
        }

        public WebSocketHandler getConnectionObject(String clientId)
        {        
                  WebSocketHandler webSocketContext;
                  // Leaves the result null when the id is unknown; ClientMessageWriter checks for
                  // that.
                  websocketConnections.TryGetValue(clientId, out webSocketContext);
                  return webSocketContext;        
        }

        public void addConnectionObject(String clientId, WebSocketHandler context)
        {          
                  // TryAdd keeps the first handler when an id is registered twice.
                  websocketConnections.TryAdd(clientId, context);        
        }

        public void removeConnectionObject(String clientId)
        {         
                  WebSocketHandler context;
                  // Removing an unknown id does nothing.
                  websocketConnections.TryRemove(clientId, out context);         
        }

        internal void disconnectAllClients()
        {
            // Values returns a snapshot, so handlers added or removed during this loop do not
            // disturb it.
            foreach (WebSocketHandler wHandler in websocketConnections.Values)
            {
                wHandler.onCloseServer();
            }            
        }


    }
