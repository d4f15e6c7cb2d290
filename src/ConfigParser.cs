/*
 * Loads key=value settings from bin/config.ini under the application base directory once, when the
 * class is first used, and serves typed settings with defaults. The shared instance is built by
 * the static initializer, so a missing or unreadable file surfaces as an exception on first use of
 * the class. Each getter falls back to its default only when the key is absent. A key that is
 * present but not numeric makes Convert throw instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace CFWebSocketProxy
{
    public class ConfigParser
    {
        private static String CONFIG_FILENAME = "config.ini";
        private static int DEFAULT_Q_SIZE = 5000;
        private static string DEFAULT_HOST = "127.0.0.1";
        private static int DEFAULT_PORT = 8610;
        private static int DEFAULT_CONNECTIONPOOL_SIZE = 4;
        private static int DEFAULT_MAXPACKET_SIZE = 8192;
        /// <summary>
        /// Built during type initialization, so the file is read exactly once per process and later
        /// edits are not seen.
        /// </summary>
        private static ConfigParser instance = new ConfigParser();
        private Dictionary<string, string> properties;
        private static Dictionary<string, string> GetProperties(string path)
        {
                string propertiesStr = "";
                using (StreamReader reader = new StreamReader(path))
                {
                   // Carriage returns are stripped so that a CRLF file, split on LF alone, leaves
                   // no trailing '\r' in values.
                   propertiesStr = reader.ReadToEnd().Replace("\r", "");
                 }

                Dictionary<string, string> properties = new Dictionary<string, string>();
                String[] temp;
                String[] lines = propertiesStr.Split("\n".ToCharArray());
                foreach (String line in lines)
                {
                    // Blank lines and lines without '=' are skipped; no comment syntax is
                    // recognised, so "#a=b" is stored under the key "#a".
                    if ((line == null) || (line.Equals("")) || (line.IndexOf("=") == -1))
                    {
                        continue;
                    }
                    // The key is the text before the first '=' and the value the text up to a
                    // second one, so "Host=a=b" stores "a". Nothing is trimmed: "Port = 9000"
                    // stores the key "Port ", and getPort then returns 8610. A repeated key
                    // overwrites the earlier value.
                    temp = line.Split("=".ToCharArray());
                    properties[temp[0]] = temp[1];
                }
                return properties;

        }

        private ConfigParser()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;            
            properties = GetProperties(Path.Combine(path, "bin", CONFIG_FILENAME));
        }

        internal static ConfigParser getConfigParser()
        {
            return instance;
        }

        internal Dictionary<string, string> getProperties()
        {
            return properties;
        }

        /// <summary>
        /// Example: MessageQueueSize=100 returns 100, an absent key returns 5000, and "abc" throws
        /// FormatException.
        /// </summary>
        internal int getQSize()
        {
            String qsize;
            properties.TryGetValue("MessageQueueSize", out qsize);
            if (qsize == null)
            {
                return DEFAULT_Q_SIZE;
            }
            else
                return Convert.ToInt32(qsize);
        }

        internal string getHost()
        {
            String host;
            properties.TryGetValue("Host", out host);
            if (host == null)
            {
                return DEFAULT_HOST;
            }
            else
            {
                return host;
            }
        }


        internal int getPort()
        {
            String port;
            properties.TryGetValue("Port", out port);
            if (port == null)
            {
                return DEFAULT_PORT;
            }
            else
            {
                return Convert.ToInt32(port);
            }

        }

        /// <summary>
        /// Read as a long, unlike the other numeric settings.
        /// </summary>
        internal long getMaxPacketSize()
        {
            String maxPacketSize;
            properties.TryGetValue("PacketSize", out maxPacketSize);
            if (maxPacketSize == null)
            {
                return DEFAULT_MAXPACKET_SIZE;
            }
            else
            {
                return Convert.ToInt64(maxPacketSize);
            }
        }

        internal int getConnectionPoolSize()
        {
            String conPoolSize;
            properties.TryGetValue("ConnectionPoolSize", out conPoolSize);
            if (conPoolSize == null)
            {
                return DEFAULT_CONNECTIONPOOL_SIZE;
            }
            else
            {
                return Convert.ToInt32(conPoolSize);
            }
        }
    }
}
