namespace TellaVex
{
    using System;
    using System.Collections;
    using System.Net;
    using App.TerminalLink;

    /// <summary>
    /// Base of the two terminals: the operations each one implements, the state they share, and
    /// the calls the application makes through TerminalController.
    /// </summary>
    public abstract class IngenicoBase
    {
        /// <summary>
        /// Terminals at this revision or above show the amount prompt themselves.
        /// </summary>
        internal const int REVISION_DISPLAY = 2;

        internal CCStrings s;
        internal Hashtable p;
        internal WebProxy proxy;
        internal bool emvamtprompt;
        internal string connectionID;
        internal bool TMUX;
        internal bool COM;
        internal bool initialized;
        internal string defaultPrompt;
        internal int canceltimeout = 5000;
        internal string authkey;
        internal string hsn;
        private int revision;

        public Action<int> statusBarCallbackShow;
        public Action statusBarCallbackHide;
        public Action statusBarCallbackUpdate;
        public Action<string> statusTextCallbackShow;

        internal abstract bool Connect();
        internal abstract void DisplayPrompt(string prompt);
        internal abstract string ReadDisplayInput(string prompt, int timeout);
        internal abstract string ReadSignatureEntry(string prompt);
        internal abstract string ReadPinEntry(string prompt);
        internal abstract string ReadManualEntry(string prompt);
        internal abstract string ReadLimitedInput(string ticket);
        internal abstract string SendCommand(string prompt, string message);
        internal abstract string ReadPendingInput();
        internal abstract void ShowText(string text);
        internal abstract void ShowLine(string ticket);
        internal abstract void SendWithTimeout(string text);
        internal abstract bool IsStatusOk();
        internal abstract void SendFile(string name, byte[] data, string key);
        public abstract bool Ping();
        public abstract void disconnect();

        /// <summary>
        /// Reads the terminal's status once and keeps its serial number, auth key and revision;
        /// from then on every status the terminal gives must carry the same serial and key.
        /// </summary>
        public void initialize()
        {
            string status = ReadPendingInput() ?? "";
            hsn = CCUtil.ExtractByPattern(status, StringTable.Get(6923));
            authkey = CCUtil.ExtractByPattern(status, StringTable.Get(8190));
            int.TryParse(CCUtil.ExtractByPattern(status, "Version"), out revision);
            initialized = true;
        }

        public void cancel()
        {
            SendWithTimeout(StringTable.Get(8136));
        }

        public void forcecancel()
        {
            cancel();
        }

        /// <summary>
        /// Called when another device answers for this one: logs why, shows the disabled text on
        /// the terminal and stops treating it as initialised.
        /// </summary>
        internal void brickTerminal(Exception ex)
        {
            CCUtil.WriteLog(ex.Message);
            DisplayPrompt(s.Lookup(CCStrings.DEVICE_DISABLED));
            initialized = false;
        }

        public string getConnectionID()
        {
            return connectionID;
        }

        public int getPanPadVersion()
        {
            return revision;
        }

        public bool IsConnected()
        {
            return initialized;
        }

        public string Send(string text)
        {
            ShowText(text);
            return null;
        }

        public string Receive(string prompt)
        {
            return ReadDisplayInput(prompt, 0);
        }

        public string Query(string text)
        {
            return ReadPendingInput();
        }

        public string Print(string text)
        {
            return ReadLimitedInput(text);
        }

        /// <summary>
        /// Sends a command and returns the terminal's answer; no answer, or the timeout text,
        /// throws TellaVexException.
        /// </summary>
        public string ProcessCommand(string command, string parameter)
        {
            string answer = SendCommand(command, parameter);
            if (string.IsNullOrEmpty(answer) || answer.Equals(StringTable.Get(9621)))
            {
                throw new TellaVexException(s.Lookup(CCStrings.APP_DEVICE_ERROR));
            }
            return answer;
        }

        public string SendWithTimeout(string text, int timeout)
        {
            int saved = canceltimeout;
            canceltimeout = timeout;
            try
            {
                SendWithTimeout(text);
            }
            finally
            {
                canceltimeout = saved;
            }
            return null;
        }
    }
}
