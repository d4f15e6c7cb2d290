/*
 * Process-wide wrapper around one NLog logger. initializeLogger must run before getLogger, which
 * otherwise returns null, and it reads EnableLogging from the configuration. Error messages are
 * always written. Debug and info messages are written only when logging is enabled, and both go
 * out at NLog's Info level.
 */
using NLog;
using System;
namespace CFWebSocketProxy
{

    public sealed class ProxyLogger
    {
        private static ProxyLogger loggerInstance;
        private static bool isLoggingEnabled = false;
        public static int LOG_DEBUG = 1;
        public static int LOG_INFO = 2;
        public static int LOG_ERROR = 3;
        private Logger _logger;

        private ProxyLogger()
        {
            try
            {
                // If this throws, _logger stays null, and every later log call fails inside its
                // own catch and writes nothing.
                _logger = LogManager.GetLogger("CF WSProxy Log");
            } catch (Exception)
            {
               
            }
           
        }

        public static void initializeLogger()
        {
            loggerInstance = new ProxyLogger();
            ConfigParser parser = ConfigParser.getConfigParser();
            String logEnableStr;
            parser.getProperties().TryGetValue("EnableLogging", out logEnableStr);
            // Matched case-insensitively, so "TRUE" enables logging; a missing key or any other
            // value leaves it disabled.
            if (logEnableStr != null && (logEnableStr.ToLower().Equals("true")))
            {
                isLoggingEnabled = true;
            }
        }

        public static ProxyLogger getLogger()
        {
            return loggerInstance;
        }

        public void log(int type, String msg)
        {
            if ((type != LOG_ERROR) && (!isLoggingEnabled))
            {
                return;
            }

            try
            {
                LogEventInfo infoObj = null;
                if ((type == LOG_INFO) || (type == LOG_DEBUG))
                {
                    infoObj = new LogEventInfo(LogLevel.Info, _logger.Name, msg);
                }
                else
                {
                    infoObj = new LogEventInfo(LogLevel.Error, _logger.Name, msg);
                }

                _logger.Log(typeof(ProxyLogger), infoObj);
            }
            catch (Exception)
            {
            }
        }
    }
}
