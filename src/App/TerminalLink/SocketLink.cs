namespace App.TerminalLink
{
    using System;
    using System.Collections;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// TCP link to a terminal behind the token multiplexer. Every message ends with the port
    /// mode from the settings (the serial link's NewLine), and so does every reply.
    /// </summary>
    internal class SocketLink
    {
        private readonly string address;
        private readonly int port;
        private readonly string token;
        private readonly int connectTimeout;
        private readonly int readTimeout;
        private readonly string newLine = StringTable.Get(2019);
        private Socket socket;
        private string connectionId;
        private Action<int> statusShow;
        private Action statusUpdate;

        /// <summary>
        /// Timeouts are in milliseconds; 0 means no limit.
        /// </summary>
        public SocketLink(string address, int port, string token, int connectTimeout, int readTimeout, Hashtable settings)
        {
            this.address = address;
            this.port = port;
            this.token = token;
            this.connectTimeout = connectTimeout;
            this.readTimeout = readTimeout;
            if (settings.Contains(StringTable.Get(1883)))
                newLine = settings[StringTable.Get(1883)] as string;
        }

        /// <summary>
        /// Connects, hands the multiplexer the token and keeps the connection id it answers
        /// with. Returns null when the connection or the token is refused.
        /// </summary>
        public Socket Open()
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                IAsyncResult pending = s.BeginConnect(address, port, null, null);
                if (!pending.AsyncWaitHandle.WaitOne(connectTimeout > 0 ? connectTimeout : -1))
                {
                    s.Close();
                    return null;
                }
                s.EndConnect(pending);
                socket = s;
                string id = Send(token);
                if (id.Length == 0)
                {
                    Close();
                    return null;
                }
                connectionId = id.Substring(0, id.Length - newLine.Length);
                return socket;
            }
            catch (SocketException)
            {
                s.Close();
                socket = null;
                return null;
            }
        }

        public Socket Reopen()
        {
            Close();
            return Open();
        }

        /// <summary>0 when the terminal took the connection again, -1 if not.</summary>
        public int Reconnect()
        {
            return Reopen() != null ? 0 : -1;
        }

        public void Close()
        {
            if (socket != null)
            {
                socket.Close();
                socket = null;
            }
        }

        public string GetConnectionId()
        {
            return connectionId;
        }

        /// <summary>-1 when the link is down, else the number of replies waiting unread.</summary>
        public int PendingMessageCount()
        {
            if (socket == null)
                return -1;
            int available = socket.Available;
            if (available == 0)
                return socket.Poll(0, SelectMode.SelectRead) ? -1 : 0;
            byte[] waiting = new byte[available];
            string text = Encoding.ASCII.GetString(waiting, 0, socket.Receive(waiting, SocketFlags.Peek));
            return (text.Length - text.Replace(newLine, "").Length) / newLine.Length;
        }

        /// <summary>SendBinary reports through show and update; the caller hides.</summary>
        public void SetStatusCallbacks(Action<int> show, Action hide, Action update)
        {
            statusShow = show;
            statusUpdate = update;
        }

        public string Send(string msg)
        {
            return Send(msg, true, readTimeout);
        }

        public string Send(string msg, bool wait)
        {
            return Send(msg, wait, readTimeout);
        }

        public string Send(string msg, int timeout)
        {
            return Send(msg, true, timeout);
        }

        /// <summary>Send that returns null instead of throwing when the socket fails.</summary>
        public string Post(string msg, bool wait)
        {
            try
            {
                return Send(msg, wait);
            }
            catch (SocketException)
            {
                return null;
            }
        }

        /// <summary>
        /// Drops unread bytes, so a reply nobody waited for is not taken for this one, then
        /// writes the message. Returns null without waiting, else the reply with its frame end,
        /// or "" when none comes in time or the terminal closed the connection.
        /// </summary>
        private string Send(string msg, bool wait, int timeout)
        {
            if (socket == null)
                throw new SocketException((int)SocketError.NotConnected);
            byte[] buffer = new byte[Constants.Get(1912)];
            while (socket.Available > 0)
                socket.Receive(buffer);
            socket.Send(Encoding.ASCII.GetBytes(msg + newLine));
            if (!wait)
                return null;
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            StringBuilder reply = new StringBuilder();
            while (!reply.ToString().EndsWith(newLine))
            {
                int left = (int)(end - DateTime.Now).TotalMilliseconds;
                if (timeout > 0 && (left <= 0 || !socket.Poll(left * 1000, SelectMode.SelectRead)))
                    return "";
                int count = socket.Receive(buffer);
                if (count == 0)
                {
                    Close();
                    return "";
                }
                reply.Append(Encoding.ASCII.GetString(buffer, 0, count));
            }
            return reply.ToString();
        }

        /// <summary>
        /// Uploads a file as the terminal takes it: an announcement with the name, packet count,
        /// Base64 length and key, the packets, then the closing message. Progress goes to the
        /// status callbacks. A failed socket, a missing answer or a refusal throws
        /// SocketException.
        /// </summary>
        public void SendBinary(string name, byte[] bytes, string key)
        {
            string data = Convert.ToBase64String(bytes);
            string format = StringTable.Get(10739);
            int size = Constants.Get(1116) - StringTable.Get(10648).Length - Constants.Get(1120) - Constants.Get(1124) - Constants.Get(1128);
            int count = (data.Length + size - 1) / size + Constants.Get(1132);
            Accepted(Send(StringTable.Get(10691) + name + StringTable.Get(10720) + count.ToString(format) + StringTable.Get(10748) + data.Length + StringTable.Get(10765) + key + StringTable.Get(1913)));
            if (statusShow != null)
                statusShow(count);
            for (int i = 1; i <= count; i++)
            {
                int offset = (i - 1) * size;
                Accepted(Send(StringTable.Get(10826) + i.ToString(format) + StringTable.Get(10845) + data.Substring(offset, Math.Min(size, data.Length - offset)) + StringTable.Get(1913)));
                if (statusUpdate != null)
                    statusUpdate();
            }
            Accepted(Send(StringTable.Get(10635)));
        }

        private static void Accepted(string reply)
        {
            if (reply.Length == 0 || reply.Contains(StringTable.Get(6425)) || reply.Contains(StringTable.Get(7640)))
                throw new SocketException((int)SocketError.ConnectionAborted);
        }
    }
}
