/*
 * Owns the pool of ProxyConnection objects and binds each WebSocket client id to one of them. The
 * first getConnectionManager call reads the configuration, starts ServerProxyMonitor and connects
 * the pool. reinitializeConnectionManager clears all bindings and rebuilds the pool without
 * starting a second monitor. getConnection reuses a client's binding while that connection is not
 * dirty. Otherwise it picks a connection under lockObj and counts clients per connection in
 * clientSizeConnectionMap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Sockets;
namespace CFWebSocketProxy
{
    internal class ProxyConnectionManager
    {
        private static ProxyConnectionManager instance;
        /// <summary>
        /// Connections in creation order; getConnection scans it for an idle one.
        /// </summary>
        private ArrayList connections = new ArrayList();
        private object lockObj = new object();
        /// <summary>
        /// Client count per connection; a connection appears here only after its first client has
        /// been bound to it.
        /// </summary>
        private ConcurrentDictionary<ProxyConnection, int> clientSizeConnectionMap = new ConcurrentDictionary<ProxyConnection, int>();
        /// <summary>
        /// Client id to its bound connection.
        /// </summary>
        private ConcurrentDictionary<String, ProxyConnection> clientConnectionMap = new ConcurrentDictionary<String, ProxyConnection>();

        private ProxyConnectionManager()
        {
          initConfigurationManager(false);
        }

        /// <summary>
        /// reinit is false only for the first construction, which is when the monitor thread gets
        /// started.
        /// </summary>
        private bool initConfigurationManager(bool reinit)
        {
            String host;
            int port;
            int noOfchannels;
            long maxPacketSize;
            int msgQSize;
            ConfigParser parser = null;
            try
            {
                parser = ConfigParser.getConfigParser();
                Dictionary<String, String> configProperties = parser.getProperties();
                host = parser.getHost();
                port = parser.getPort();
                noOfchannels = parser.getConnectionPoolSize();
                maxPacketSize = parser.getMaxPacketSize();
                msgQSize = parser.getQSize();
            }
            catch(Exception){
                ProxyLogger.getLogger().log(ProxyLogger.LOG_INFO, "Error occured while parsing configurations");
                return false;
            }

            if (!reinit)
            {
                ServerProxyMonitor.monitorProxyServer(host, port);
            }
            // Connection ids run from "0" to "n-1"; a pool size of 4 gives ids 0 to 3.
            for (int i = 0; i < noOfchannels; i++)
            {
                ProxyConnection newCon = new ProxyConnection(Convert.ToString(i), host, port, maxPacketSize, msgQSize);
                try
                {
                    newCon.Connect();
                    connections.Add(newCon);
                }
                catch (SocketException)
                {
                    ServerProxyMonitor.monitorObj.Set();
                    return false;
                 
                }                
            }

            return true;
        }

        
        public static ProxyConnectionManager getConnectionManager()
        {
            // Created lazily without a lock.
            if (instance == null)
            {
                instance = new ProxyConnectionManager();
            }

            return instance;
        }

        public void reinitializeConnectionManager()
        {
            // Client bindings and counts are cleared so each client is bound afresh on its next
            // message.
            connections.Clear();
            clientConnectionMap.Clear();
            clientSizeConnectionMap.Clear();
            initConfigurationManager(true);
        }


        private ProxyConnection getConnectionWithLeastClients()
        {
            ProxyConnection ret = null;
            // max starts at Int32.MaxValue so the first non-dirty entry is always taken. Example:
            // counts {A:2, B:1} return B, and dirty entries are skipped. Returns null if none
            // qualifies.
            int max = Int32.MaxValue;
            foreach (KeyValuePair<ProxyConnection, int> record in clientSizeConnectionMap)
            {
                ProxyConnection cur = record.Key;
                int noOfClients = record.Value;
                if (cur.getState() != ProxyConnection.STATE_DIRTY && noOfClients < max)
                {
                    ret = cur;
                    max = noOfClients;    
                }
            }

            return ret;
        }

        public ProxyConnection getConnection(String clientId)
        {
            ProxyConnection connection;
            clientConnectionMap.TryGetValue(clientId, out connection);
            // Fast path without the lock for a client whose connection is still usable.
            if ((connection != null) && (connection.getState() != ProxyConnection.STATE_DIRTY))
            {
                ProxyLogger.getLogger().log(ProxyLogger.LOG_DEBUG, "Returning connection for clientConnectionMap for client " + clientId);
                return connection;
            }

           lock(lockObj)
           {
                   // Only connections already in clientSizeConnectionMap are considered here, so
                   // the idle scan below is reached only when none of them is usable.
                   connection = getConnectionWithLeastClients();                         
                   if ((connection != null) && (connection.getState() != ProxyConnection.STATE_DIRTY))
                   {
                       try
                       {
         
                           // TryAdd keeps any binding already stored for this client id.
                           clientConnectionMap.TryAdd(clientId, connection);
                           int size = 0;
                           clientSizeConnectionMap.TryGetValue(connection, out size);
                           // A missing entry leaves size at 0 and stores 1; a count of 2 becomes
                           // 3.
                           clientSizeConnectionMap[connection] = ++size;
                           // Selected lets ProxyMessageWriter send directly on the connection's
                           // next message.
                           connection.setState(ProxyConnection.STATE_SELECTED);
                           ProxyLogger.getLogger().log(ProxyLogger.LOG_DEBUG, "Binding the client to connection. ConnectionId : " + connection.getConnectionId() + ". ClientId :" + clientId);
                           return connection;
                        }
                        catch (Exception)
                        {
                        }
                   }

                   for (int i = 0; i < connections.Count; i++)
                   {
                        ProxyConnection c = (ProxyConnection)connections[i];
                        // Only idle connections qualify, and choosing one moves it to selected, so
                        // the next call will not pick it here again.
                        if (c.getState() == ProxyConnection.STATE_IDLE)
                        {
                            clientConnectionMap.TryAdd(clientId, c);
                            int size = 0;
                            clientSizeConnectionMap.TryGetValue(c, out size);
                            clientSizeConnectionMap[c] = ++size;
                            c.setState(ProxyConnection.STATE_SELECTED);
                            ProxyLogger.getLogger().log(ProxyLogger.LOG_DEBUG, "Choosing idle connection for the client. ConnectionId : " + c.getConnectionId() + ". ClientId :" + clientId);
                            return c;
                        }

                   }
                }
                
            // Null when no connection is usable; ProxyMessageWriter then drops the message.
            return null;
        }

        internal void updateClientMaps(String clientId, ProxyConnection connection)
        {
            // TryAdd leaves an existing binding for the client unchanged.
            clientConnectionMap.TryAdd(clientId, connection);
        }
    }
}
