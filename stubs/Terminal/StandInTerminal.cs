// Stand-in: the card terminal and its token multiplexer, for running PanPad without the hardware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace App.TerminalLink.StandIn
{
    /// <summary>
    /// A card terminal that speaks PanPad's wire format, built from the project's StringTable:
    /// a multiplexer port (token handshake, tagged replies) and a raw port for the serial line.
    /// It writes what it is asked to show to the screen and reads the customer's entries, a
    /// line each, from the customer reader.
    /// </summary>
    public class StandInTerminal
    {
        private const int RebootMilliseconds = 3000;
        private readonly string token;
        private readonly string status;
        private readonly string folder;
        private readonly TextReader customer;
        private readonly TextWriter screen;
        private readonly string newLine = StringTable.Get(1900) + StringTable.Get(783) + StringTable.Get(1913);
        private readonly string end = StringTable.Get(1913);
        private readonly string format = StringTable.Get(10739);
        private readonly int connectionId = new Random().Next(1000, 10000);
        private readonly List<Socket> muxLinks = new List<Socket>();
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private DateTime silentUntil = DateTime.MinValue;

        /// <summary>How many upload packets to refuse, as a noisy line would; each is sent again.</summary>
        public int RefusePackets;

        // The upload in progress: file name, announced packet count and length, data so far.
        private string uploadName;
        private string uploadCount;
        private int uploadLength;
        private int uploadPackets;
        private StringBuilder uploadData;

        public StandInTerminal(string token, string serial, string key, string revision, string folder, TextReader customer, TextWriter screen)
        {
            this.token = token;
            this.folder = folder;
            this.customer = customer;
            this.screen = screen;
            status = Tagged(StringTable.Get(6923), serial) + Tagged(StringTable.Get(8190), key) + Tagged("Version", revision);
        }

        /// <summary>Listens for the multiplexer's clients; returns the port taken.</summary>
        public int ListenMux(int port)
        {
            return Listen(port, true);
        }

        /// <summary>Listens for the serial bridge; returns the port taken.</summary>
        public int ListenRaw(int port)
        {
            return Listen(port, false);
        }

        public void Stop()
        {
            foreach (TcpListener listener in listeners)
                listener.Stop();
            DropMuxLinks();
        }

        private static string Tagged(string tag, string value)
        {
            return "<" + tag + ">" + value + "</" + tag + ">";
        }

        private bool Silent
        {
            get { return DateTime.Now < silentUntil; }
        }

        private void Show(string text)
        {
            lock (screen)
                screen.WriteLine(text);
        }

        private int Listen(int port, bool mux)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listeners.Add(listener);
            Start(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket link = listener.AcceptSocket();
                        Start(() => Serve(link, mux));
                    }
                }
                catch (SocketException)
                {
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Start(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        private void Serve(Socket link, bool mux)
        {
            StringBuilder pending = new StringBuilder();
            string tag = "";
            using (NetworkStream stream = new NetworkStream(link, true))
            {
                if (mux)
                {
                    // While rebooting the terminal takes no connection; another token is refused.
                    if (Silent || ReadFrame(stream, pending) != token)
                        return;
                    Write(stream, connectionId.ToString());
                    tag = StringTable.Get(11280) + connectionId + StringTable.Get(11283);
                    lock (muxLinks)
                        muxLinks.Add(link);
                }
                string frame;
                while ((frame = ReadFrame(stream, pending)) != null)
                {
                    if (Silent)
                        continue;
                    bool reboot;
                    string reply = Answer(frame, out reboot);
                    if (reply != null)
                        Write(stream, tag + reply);
                    if (reboot)
                        Reboot();
                }
            }
        }

        private string ReadFrame(Stream stream, StringBuilder pending)
        {
            byte[] buffer = new byte[4096];
            int at;
            while ((at = pending.ToString().IndexOf(newLine)) < 0)
            {
                int count;
                try
                {
                    count = stream.Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    return null;
                }
                if (count == 0)
                    return null;
                pending.Append(Encoding.ASCII.GetString(buffer, 0, count));
            }
            string frame = pending.ToString(0, at);
            pending.Remove(0, at + newLine.Length);
            return frame;
        }

        private void Write(Stream stream, string reply)
        {
            try
            {
                byte[] bytes = Encoding.ASCII.GetBytes(reply + newLine);
                stream.Write(bytes, 0, bytes.Length);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// The reply to one frame, or null when the customer gives none. Requests are answered
        /// with their own code; entries with the customer's line.
        /// </summary>
        private string Answer(string frame, out bool reboot)
        {
            reboot = false;
            foreach (int entry in new[] { 9442, 9739, 11321, 9646, 9832, 11354, 10155 })
            {
                if (frame.StartsWith(StringTable.Get(entry)))
                {
                    Show("asks: " + frame);
                    lock (customer)
                        return customer.ReadLine();
                }
            }
            if (frame == StringTable.Get(10354))
                return status;
            if (frame.StartsWith(StringTable.Get(9925)))
            {
                Show("ticket: " + Field(frame, StringTable.Get(9925), end));
                return StringTable.Get(9925);
            }
            if (frame.StartsWith(StringTable.Get(10691)))
            {
                uploadName = Path.GetFileName(Field(frame, StringTable.Get(10691), StringTable.Get(10720)));
                uploadCount = Field(frame, StringTable.Get(10720), StringTable.Get(10748));
                uploadLength = int.Parse(Field(frame, StringTable.Get(10748), StringTable.Get(10765)));
                uploadPackets = 0;
                uploadData = new StringBuilder();
                Show("upload: " + uploadName);
                return StringTable.Get(10691);
            }
            if (frame.StartsWith(StringTable.Get(10826)) && uploadData != null)
            {
                if (Field(frame, StringTable.Get(10826), StringTable.Get(10845)) != (uploadPackets + 1).ToString(format))
                    return StringTable.Get(6425);
                if (RefusePackets > 0)
                {
                    RefusePackets--;
                    return StringTable.Get(6425);
                }
                uploadPackets++;
                uploadData.Append(Field(frame, StringTable.Get(10845), end));
                return StringTable.Get(10826);
            }
            if (frame == StringTable.Get(10635) && uploadData != null)
            {
                string data = uploadData.ToString();
                uploadData = null;
                if (data.Length != uploadLength || uploadPackets.ToString(format) != uploadCount)
                    return StringTable.Get(6425);
                File.WriteAllBytes(Path.Combine(folder, uploadName), Convert.FromBase64String(data));
                Show("stored: " + uploadName + ", rebooting");
                reboot = true;
                return StringTable.Get(10635);
            }
            // Display, release and cancel are acknowledged; anything else is echoed.
            foreach (int code in new[] { 9261, 11286, 8136 })
            {
                if (frame.StartsWith(StringTable.Get(code)))
                {
                    Show("shows: " + frame);
                    return StringTable.Get(code);
                }
            }
            Show("gets: " + frame);
            return frame;
        }

        private static string Field(string frame, string before, string after)
        {
            int start = frame.IndexOf(before) + before.Length;
            return frame.Substring(start, frame.IndexOf(after, start) - start);
        }

        /// <summary>Drops the multiplexer's links and stays silent for a while.</summary>
        private void Reboot()
        {
            silentUntil = DateTime.Now.AddMilliseconds(RebootMilliseconds);
            DropMuxLinks();
        }

        private void DropMuxLinks()
        {
            lock (muxLinks)
            {
                foreach (Socket link in muxLinks)
                    link.Close();
                muxLinks.Clear();
            }
        }
    }
}
