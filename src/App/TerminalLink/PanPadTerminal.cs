namespace App.TerminalLink
{
    using System;
    using System.Collections;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using TellaVex;
    using Microsoft.VisualBasic;
    /// <summary> PAX IUP-250 specific implementation </summary>
    internal class PanPadTerminal : IngenicoBase
    { // {{{
        private SocketLink link;
        private int connectTimeout;
        private int readTimeout;
        private int responseTimeout;
        private string rebootResponse;
        private string responseTag;
        private string entryResponse;
        private string pinResponse;
        private string signatureResponse;

        public PanPadTerminal(TellaVex.CCStrings strings, Hashtable parameters, System.Net.WebProxy webProxy)
        { // {{{
            responseTimeout = Constants.GetValue(1372);
            responseTag = StringTable.GetString(11463); //SPECIFIC TO THIS TERMINAL
            this.s = strings;
            this.p = parameters;
            this.proxy = webProxy;
            if (p.Contains(StringTable.GetString(1370)))
            { // {{{
                if (p.Contains(StringTable.GetString(1418)))
                {
                    try
                    {
                        // Both timeouts are read only when both settings are present. Each value
                        // is converted with ToInt16, so it must fit in a 16-bit signed integer
                        // before scaling. If either conversion fails, both timeouts fall back to
                        // the defaults together.
                        this.connectTimeout = System.Convert.ToInt16(p[StringTable.GetString(1370)]) * Constants.GetValue(1376);
                        this.readTimeout = System.Convert.ToInt16(p[StringTable.GetString(1418)]) * Constants.GetValue(1380);
                        TellaVex.CCUtil.WriteLog(StringTable.GetString(11476) + p[StringTable.GetString(1370)]);
                        TellaVex.CCUtil.WriteLog(StringTable.GetString(11549) + p[StringTable.GetString(1418)]);
                    }
                    catch (System.Exception ex)
                    {
                        TellaVex.CCUtil.WriteLog(StringTable.GetString(11628) + ex.Message);
                        this.connectTimeout = Constants.GetValue(1384);
                        this.readTimeout = Constants.GetValue(1388);
                    }
                } // }}}
            } // }}}
            if (p.Contains(StringTable.GetString(1793)))
            { // {{{
                try
                {
                    // If the value cannot be converted, the default is kept. If the setting is
                    // absent, the terminal-specific value assigned at the top of the constructor
                    // stays.
                    this.responseTimeout = System.Convert.ToInt16(p[StringTable.GetString(1793)]) * Constants.GetValue(1392);
                    TellaVex.CCUtil.WriteLog(StringTable.GetString(10891) + p[StringTable.GetString(1793)]);
                }
                catch (System.Exception ex)
                {
                    TellaVex.CCUtil.WriteLog(StringTable.GetString(10952) + ex.Message);
                    this.responseTimeout = Constants.GetValue(1396);
                }
            } // }}}
            bool amountPromptEnabled = false;
            if (p.Contains(StringTable.GetString(1845)))
            { // {{{
                // Only an exact match with the enabling value turns the amount prompt on; any
                // other value, or a missing setting, leaves it off.
                if (p[StringTable.GetString(1845)].Equals(StringTable.GetString(8205)))
                {
                    amountPromptEnabled = true;
                }
            } // }}}
            this.emvamtprompt = (amountPromptEnabled ? Constants.GetValue(1404) : Constants.GetValue(1400)) != 0;
        }
        /// <summary> Connect to the terminal and initialise it for use. </summary>
        internal override bool Connect()
        { // {{{
            string address = p[StringTable.GetString(1162)] as string;
            int port = System.Convert.ToInt32(p[StringTable.GetString(1192)]);
            string token = p[StringTable.GetString(1208)] as string;
            // The port has already been converted to an int, so only the zero check can catch a
            // missing port. A missing key throws before this point instead of returning false.
            if (address == null || address.Equals("") || port == 0 || port.Equals(""))
            {
                TellaVex.CCUtil.WriteLog(StringTable.GetString(11025));
                return Constants.GetValue(1224) != 0;
            }
            if (token == null || token.Equals(""))
            {
                // When no token is configured, the user is asked for one in a blocking dialog. An
                // empty answer is still passed on to the link.
                token = Interaction.InputBox(this.s.Lookup(TellaVex.CCStrings.APP_TOKENMUX_PROMPT), this.s.Lookup(TellaVex.CCStrings.APP_TOKENMUX_TITLE), StringTable.GetString(11142), Constants.GetValue(1228), Constants.GetValue(1232));
            }
            this.link = new SocketLink(address, port, token, this.connectTimeout, this.readTimeout, p);
            System.Net.Sockets.Socket socket = this.link.Open();
            if (socket == null)
            { // {{{
                TellaVex.CCUtil.WriteLog(StringTable.GetString(11153));
                return Constants.GetValue(1236) != 0;
            } // }}}
            // A socket that exists but is not bound is treated the same as a failed open.
            if (socket.IsBound == false)
            { // {{{
                TellaVex.CCUtil.WriteLog(StringTable.GetString(11184));
                return Constants.GetValue(1240) != 0;
            } // }}}
            // Any operation left open from a previous session is cancelled first. If messages are
            // still queued after that, the link is not in a clean state and connecting fails.
            forcecancel();
            if (this.link.PendingMessageCount() != 0)
            { // {{{
                TellaVex.CCUtil.WriteLog(StringTable.GetString(11235));
                return Constants.GetValue(1244) != 0;
            } // }}}
            // The response tag includes this connection's id. Every reader strips it from replies,
            // so it must be set here before any entry method is called. Until then the
            // terminal-specific default from the constructor is used.
            this.responseTag = StringTable.GetString(11280) + this.link.GetConnectionId() + StringTable.GetString(11283);
            this.connectionID = this.link.GetConnectionId();
            this.link.SetStatusCallbacks(this.statusBarCallbackShow, this.statusBarCallbackHide, this.statusBarCallbackUpdate);
            this.TMUX = Constants.GetValue(1248) != 0;
            return Constants.GetValue(1252) != 0;
        } // }}}
        /// <summary> Disconnect from the terminal. </summary>
        public override void disconnect()
        { // {{{
            // The no-connection message is posted before the socket is closed, so the terminal
            // shows that it has been released.
            this.link.Post(StringTable.GetString(11286) + this.s.Lookup(TellaVex.CCStrings.DEVICE_NO_CONNECTION) + StringTable.GetString(1913), Constants.GetValue(1256) != 0);
            this.link.Close();
            this.initialized = Constants.GetValue(1260) != 0;
            TellaVex.CCUtil.CloseLog();
        } // }}}
        /// <summary> Print a message on the terminal's status bar. If prompt is null replace it with the default prompt. </summary>
        internal override void DisplayPrompt(String prompt)
        { // {{{
            if (prompt == null) { prompt = this.defaultPrompt == null ? this.s.Lookup(TellaVex.CCStrings.DEVICE_DEFAULT_PROMPT) + StringTable.GetString(2117) + this.getConnectionID() : this.defaultPrompt; }
            string message = StringTable.GetString(9261) + prompt + StringTable.GetString(1913);
            // Before initialisation the prompt goes through Send rather than Post.
            if (initialized)
            { // {{{
                this.link.Post(message, Constants.GetValue(1264) != 0);
                return;
            } // }}}
            this.link.Send(message, Constants.GetValue(1268) != 0);
        } // }}}
        /// <summary> Ask for an amount on the terminal. A prompt can be supplied which is printed somewhere on the screen; it should not have leading or training spaces. Passing a null prompt means no prompt will be displayed. An amount is returned. </summary>
        internal override string ReadDisplayInput(string prompt, int cancelpermitted)
        { // {{{
            string message = StringTable.GetString(9442) + prompt + StringTable.GetString(1913);
            // With the amount prompt off and a terminal at or above the display revision, the
            // extra suffix is appended and the cancel flag is ignored. The cancel value is
            // embedded only when this branch is not taken.
            if (this.emvamtprompt == false && this.getPanPadVersion() >= TellaVex.IngenicoBase.REVISION_DISPLAY)
            { // {{{
                message = message + StringTable.GetString(9477);
            } // }}}
            else if (cancelpermitted >= Constants.GetValue(1272))
            {
                object[] parts = new object[Constants.GetValue(1276)]; parts[Constants.GetValue(1280)] = message; parts[Constants.GetValue(1284)] = StringTable.GetString(9534); parts[Constants.GetValue(1288)] = cancelpermitted; parts[Constants.GetValue(1292)] = StringTable.GetString(1913); message = string.Concat(parts);
            }
            this.entryResponse = this.link.Send(message, this.responseTimeout);
            // A null or empty reply is treated as a timeout, so a cancel is sent so the terminal
            // does not stay on the entry screen. An empty reply is still returned to the caller as
            // empty rather than null.
            if (this.entryResponse == null || this.entryResponse.Equals(""))
            { // {{{
                //try to cancel
                SendWithTimeout(StringTable.GetString(8136));
            } // }}}
            if (this.entryResponse != null)
            {
                return this.entryResponse.Replace(this.responseTag, "");
            }
            return null;
        } // }}}
        /// <summary> Ask for a signature. A prompt can be supplied which is printed somewhere on the screen; it should not have leading or training spaces. Passing a null prompt means no prompt will be displayed.  An encoded graphic of the signature is returned.</summary>
        internal override string ReadSignatureEntry(string prompt)
        { // {{{
            if (prompt == null || prompt.Length == 0)
            {
                prompt = this.s.Lookup(TellaVex.CCStrings.DEVICE_SIGNATURE_ENTRY);
            }
            this.signatureResponse = this.link.Send(StringTable.GetString(9646) + prompt + StringTable.GetString(1913), this.responseTimeout);
            if (this.signatureResponse == null || this.signatureResponse.Equals(""))
            { // {{{
                SendWithTimeout(StringTable.GetString(8136));
            } // }}}
            if (this.signatureResponse != null)
            {
                return this.signatureResponse.Replace(this.responseTag, "");
            }
            return null;
        } // }}}
        /// <summary> Ask for a PIN. A prompt can be supplied which is printed somewhere on the screen; it should not have leading or training spaces. Passing a null prompt means no prompt will be displayed. An encoded string of the PIN digits is returned. </summary>
        internal override string ReadPinEntry(string prompt)
        { // {{{
            if (prompt == null || prompt.Length == 0)
            {
                prompt = this.s.Lookup(TellaVex.CCStrings.DEVICE_PIN_ENTRY);
            }
            this.pinResponse = this.link.Send(StringTable.GetString(11321) + prompt + StringTable.GetString(1913), this.responseTimeout);
            if (this.pinResponse == null || this.pinResponse.Equals(""))
            { // {{{
                SendWithTimeout(StringTable.GetString(8136));
            } // }}}
            if (this.pinResponse != null)
            {
                return this.pinResponse.Replace(this.responseTag, "");
            }
            return null;
        } // }}}
        /// <summary> Ask for a card number and expiry date. </summary>
        internal override string ReadManualEntry(string prompt)
        { // {{{
            if (prompt == null || prompt.Length == 0)
            {
                prompt = this.s.Lookup(TellaVex.CCStrings.DEVICE_MANUAL_ENTRY);
            }
            this.entryResponse = this.link.Send(StringTable.GetString(11354) + prompt + StringTable.GetString(1913), this.responseTimeout);
            if (this.entryResponse == null || this.entryResponse.Equals(""))
            { // {{{
                //try to cancel
                SendWithTimeout(StringTable.GetString(8136));
            } // }}}
            if (this.entryResponse != null)
            {
                return this.entryResponse.Replace(this.responseTag, "");
            }
            return null;
        } // }}}
        /// <summary> Read a pending notification from the terminal, with the response tag removed. Returns null if nothing was received. </summary>
        internal override string ReadPendingInput()
        { // {{{
            string response = this.link.Send(StringTable.GetString(10354));
            if (response != null)
            {
                return response.Replace(this.responseTag, "");
            }
            return null;
        } // }}}
        /// <summary> Asynchronously display text on the terminal. This takes one parameter - the text to be displayed.</summary>
        internal override void ShowText(string text)
        { // {{{
            this.link.Send(text, Constants.GetValue(1296) != 0);
        } // }}}
        /// <summary> Asynchronously print text on the terminal. This takes one parameter - the text to be printed.</summary>
        internal override void ShowLine(string ticket)
        { // {{{
            this.link.Send(ticket, Constants.GetValue(1300) != 0);
        } // }}}
        /// <summary> Synchronously print text on the terminal. This takes one parameter - the text to be printed.</summary>
        internal override string ReadLimitedInput(string ticket)
        { // {{{
            // Text longer than the configured limit is never sent; an empty string is returned,
            // which looks the same as a timed-out reply.
            if (ticket.Length > Constants.GetValue(1304))
            {
                return "";
            }
            string result = this.link.Send(StringTable.GetString(9925) + ticket + StringTable.GetString(1913), this.responseTimeout);
            if (result == null || result.Equals(""))
            { // {{{
                //try to cancel
                SendWithTimeout(StringTable.GetString(8136));
            } // }}}
            return result;
        } // }}}
        /// <summary> Synchronously sends a message to the terminal and returns the response. </summary>
        internal override string SendCommand(string prompt, string message)
        { // {{{
            // The parts are joined in a fixed order: header, prompt, separator, message,
            // terminator. The indices come from configuration, so they must stay distinct and
            // within the array size.
            string[] parts = new string[Constants.GetValue(1308)]; parts[Constants.GetValue(1312)] = StringTable.GetString(10155); parts[Constants.GetValue(1316)] = prompt; parts[Constants.GetValue(1320)] = StringTable.GetString(10198); parts[Constants.GetValue(1324)] = message; parts[Constants.GetValue(1328)] = StringTable.GetString(1913);
            string result = this.link.Send(string.Concat(parts), this.responseTimeout);
            if (result == null || result.Equals(""))
            { // {{{
                //try to cancel
                SendWithTimeout(StringTable.GetString(8136));
            } // }}}
            return result;
        } // }}}
        /// <summary> Send the cancel prompt to the terminal, waiting up to the cancel timeout. </summary>
        internal override void SendWithTimeout(string cancelPrompt)
        { // {{{
            // The cancel uses its own cancel timeout rather than the response timeout, so a hung
            // terminal does not delay the caller for a full entry period.
            this.link.Send(cancelPrompt, this.canceltimeout);
        } // }}}
        internal override bool IsStatusOk()
        {
            return Constants.GetValue(1332) != 0;
        }

        /// <summary> Checks the terminal's pending notification and, once initialised, validates its serial number and auth key. </summary>
        public override bool Ping()
        { // {{{
            // The reply has already had the response tag removed, so the serial and key patterns
            // run on the bare payload.
            string notification = ReadPendingInput();
            if (notification != null)
            {
                // This marker in a notification ends the check straight away, before any serial or
                // key comparison is made.
                if (notification.Contains(StringTable.GetString(11387)))
                {
                    return Constants.GetValue(1336) != 0;
                }
            }
            if (notification != null)
            { // {{{
                if (!notification.Equals(""))
                { // {{{
                    string serial = TellaVex.CCUtil.ExtractByPattern(notification, StringTable.GetString(6923));
                    string key = TellaVex.CCUtil.ExtractByPattern(notification, StringTable.GetString(8190));
                    if (this.initialized)
                    { // {{{
                        // Once initialised, the serial number and auth key in every notification
                        // must match the values stored for this session. A mismatch means a
                        // different device is answering, so the terminal is bricked and the
                        // current operation is cancelled.
                        if (this.authkey.Equals(key) == false || this.hsn.Equals(serial) == false)
                        { // {{{
                            TellaVex.IngenicoException ex = new TellaVex.IngenicoException(Constants.GetValue(1340), StringTable.GetString(8795));
                            brickTerminal(ex);
                            cancel();
                            return Constants.GetValue(1344) != 0;
                        } // }}}
                    } // }}}
                    return Constants.GetValue(1348) != 0;
                } // }}}
            } // }}}
            // A reopen happens only when the pending-message count equals this configured value,
            // and only once no usable notification has arrived.
            if (this.link.PendingMessageCount() == Constants.GetValue(1352))
            { // {{{
                this.link.Reopen();
            } // }}}
            return Constants.GetValue(1356) != 0;
        } // }}}
        /// <summary> Synchronously send binary request data to the terminal, then wait for it to respond again. </summary>
        internal override void SendFile(string statusprompt, byte[] request, string allowedresponses)
        { // {{{
            try
            { // {{{
                // stop, set and clear status line in order to clear possible stale status line
                // on application if there's an unhandled exception above this call.
                link.SetStatusCallbacks(statusBarCallbackShow, statusBarCallbackHide, statusBarCallbackUpdate);
                link.SendBinary(statusprompt, request, allowedresponses);
                if (statusBarCallbackHide != null)
                {
                    statusBarCallbackHide();
                }
                // A binary transfer is followed by a terminal restart, so this call does not
                // return until the terminal responds again, or throws when it does not.
                WaitForReboot();
            } // }}}
            catch (System.Net.Sockets.SocketException ex)
            { // {{{
                /* rethrow after adding to debug log */
                if (statusBarCallbackHide != null) { statusBarCallbackHide(); }
                TellaVex.CCUtil.WriteLog(StringTable.GetString(11410) + ex.Message);
                // The status line is hidden before the exception is rethrown. Rethrowing with
                // "throw ex" resets the stack trace to this method.
                throw ex;
            } // }}}
        } // }}}
        /// <summary> Display a "rebooting now" message and wait until the terminal is responding again. </summary>
        private void WaitForReboot()
        { // {{{
            this.statusTextCallbackShow.Invoke(this.s.Lookup(TellaVex.CCStrings.APP_REBOOT));
            // The first wait, before any reconnect attempt, gives the terminal time to start its
            // restart so the loop does not reconnect to the session that is shutting down.
            System.Threading.Thread.Sleep(Constants.GetValue(1360));
            this.rebootResponse = "";
            // Polls up to the attempt limit: a terminal that never answers with a non-empty
            // reply fails the transfer like a lost link.
            int attempts = Constants.GetValue(1408);
            while (true)
            { // {{{
                if (attempts-- == 0)
                {
                    throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.TimedOut);
                }
                System.Threading.Thread.Sleep(Constants.GetValue(1364));
                this.link.Reconnect();
                string message = StringTable.GetString(9261) + s.Lookup(TellaVex.CCStrings.DEVICE_REBOOT) + StringTable.GetString(1913);
                // Only a non-empty reply counts as the terminal being back; a null or empty reply
                // from a half-started terminal keeps the loop going.
                this.rebootResponse = this.link.Post(message, Constants.GetValue(1368) != 0);
                if (this.rebootResponse != null)
                {
                    if (this.rebootResponse.Length != 0)
                    {
                        break;
                    }
                }
            } // }}}
            // After a restart the terminal has lost its prior state, so cached replies from
            // earlier entry, PIN and signature requests are cleared and cannot be mistaken for new
            // input.
            this.rebootResponse = "";
            this.entryResponse = "";
            this.pinResponse = "";
            this.signatureResponse = "";
        } // }}}
    } // }}}
}
