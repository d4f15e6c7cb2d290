/*
 * Represents one frame exchanged with the server proxy: a numeric type, a client id and an
 * optional body. ToString gives the wire form "length;type;clientId[;body]", where length counts
 * the characters after the first ';'. parseProxyMessages walks received text, cuts out each
 * complete frame and builds it with constructProxyMessage. It hands back any unfinished tail for
 * the next read.
 */
using System;
using System.Collections;
using System.Text;
namespace CFWebSocketProxy
{
    public class ProxyMessage
    {

        private String message_body;
        private String clientId;
        private int type;
        private static int UNKNOWN = 0;
        public static int ONCONNECT = 1;
        public static int ONMESSAGE = 2;
        public static int ONSEND = 3;
        public static int ONCLOSE = 4;

        public ProxyMessage()
        {
        }

        public ProxyMessage(int msg_type, String client_Id)
        {
            type = msg_type;
            clientId = client_Id;
        }

        public ProxyMessage(int msg_type, String client_Id, String msg_body)
        {
            type = msg_type;
            clientId = client_Id;
            message_body = msg_body;
        }

        public override String ToString()
        {
            int totalLength = 0;
            if ((type == ONCONNECT) || (type == ONCLOSE))
            {
                // Counts one type digit and one ';' before the client id; for example id "7" gives
                // 3, producing "3;1;7".
                totalLength = clientId.Length + 2;
            }
            else
            {
                // Adds a second ';' and the body. Example: type 2, id "7", body "hi" gives 1+2+3 =
                // 6 and the frame "6;2;7;hi". The count assumes a single-digit type.
                totalLength = clientId.Length + message_body.Length + 3;
            }

            StringBuilder sBuilder = new StringBuilder();
            sBuilder.Append(totalLength);
            sBuilder.Append(";");
            sBuilder.Append(type);
            sBuilder.Append(";");
            sBuilder.Append(clientId);
            if (type == ONMESSAGE)
            {
                sBuilder.Append(";");
                sBuilder.Append(message_body);
            }

            return sBuilder.ToString();
            
        }

        internal static ProxyMessage constructProxyMessage(String msg)
        {
            ProxyMessage message = new ProxyMessage();
            // A limit of 3 keeps any ';' inside the body: "2;7;a;b" splits into "2", "7" and
            // "a;b".
            String[] parts = msg.Split(new char[] { ';' }, 3);
            if (parts.Length > 3)
            {
                Console.WriteLine("Invalid msg received");
            }

            // A frame with no ';' has one part, so parts[1] throws IndexOutOfRangeException, which
            // parseProxyMessages catches.
            string sendId = parts[1];
            string body = parts.Length > 2 ? parts[2] : null;
            // A non-numeric type throws FormatException, also caught by parseProxyMessages.
            message.type = Convert.ToInt32(parts[0]);
            message.clientId = sendId;
            message.message_body = body;
            return message;           
        }

        internal String getMessage()
        {
            return message_body;
        }

        internal String getClientId()
        {
            return clientId;
        }

        /// <summary>
        /// Returns {leftover or null, ArrayList of messages}, or null if any exception occurs,
        /// which also discards messages already parsed.
        /// </summary>
        internal static Object[] parseProxyMessages(String msg)
        {
            ArrayList messageList = new ArrayList();
            String remaining = msg;
            try
            {
                while (true)
                {
                    String tmp = remaining;
                    int end = remaining.IndexOf(";");
                    // No ';' yet, so the whole text is kept as the tail.
                    if (end == -1)
                    {
                        return new Object[]{remaining, messageList };
                    }

                    String length = remaining.Substring(0, end);
                    // Text starting with ';' has no length, so it is discarded and only the
                    // messages parsed so far are returned.
                    if (length.Equals(""))
                    {
                        return new Object[] { null, messageList };
                    }
                    if (remaining.Length < Convert.ToInt32(length))
                    {
                        return new Object[] { tmp, messageList };
                    }
                    int len = Convert.ToInt32(length);
                    remaining = remaining.Substring(end + 1);
                    // Trace of "6;2;7;hi3;4": the first pass cuts "2;7;hi" and leaves "3;4". The
                    // second pass reads length 3 with only "4" left, so "3;4" is returned as the
                    // tail.
                    if (remaining.Length < len)
                    {
                        return new Object[] { tmp, messageList };
                    }
                    string frame = remaining.Substring(0, len);
                    ProxyMessage pMsg = constructProxyMessage(frame);
                    if (pMsg != null)
                    {
                        messageList.Add(pMsg);
                    }

                    remaining = remaining.Substring(len);
                    if (remaining.Length == 0)
                    {
                        // Input ended exactly on a frame boundary, so there is no tail.
                        break;
                    }
                }
            }
            catch (IndexOutOfRangeException)
            {
                return null;     
            }
            catch (Exception)
            {
                return null;

            }

            return new Object[] { null, messageList };
        }
    }
}
