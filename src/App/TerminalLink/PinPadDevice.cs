/*
 * Drives a terminal device over a serial port: it opens a port, checks the link with a status
 * query, and sends framed text commands for prompts, PIN, signature, manual and limited input,
 * file upload and reboot. Every exchange goes through the one SerialPortWrapper created in
 * Connect, so Connect must run before any other call. Each entry method keeps the device reply in
 * its own string field and returns it. On a TimeoutException these methods substitute a shared
 * timeout marker string, and ReadDisplayInput, the Read*Entry methods, ReadLimitedInput and
 * SendCommand also call cancel. IsStatusOk, and so Ping, checks the reply for that marker and,
 * once initialized, compares two identifiers pulled from it. SendFile uploads Base64 packets under
 * a retry budget taken from preferences, then reboots the device.
 */
using System;
using System.Threading;
using System.IO.Ports;
using TellaVex;

namespace App.TerminalLink {
    
    /// <summary>
    /// Ingenico class. Calls methods used to operate and manage the Ingenico Device connected to the PC.
    /// </summary>
    class PinPadDevice : IngenicoBase
    {
        /// <summary>
        /// String contains the buffer passing data between the device and the host.
        /// </summary>
        private String result = null;
        
        /// <summary>
        /// String contains the buffer for parsing option flags
        /// </summary>
        private String versionInfo = null;
        /// <summary>
        /// Each field caches the last reply of one method: hostResponse for ShowText,
        /// confirmationResponse for ShowLine, receivedData for ReadLimitedInput, commandResult for
        /// SendCommand, amtPrompt for ReadDisplayInput and ReadManualEntry, pinData and sigData for
        /// the PIN and signature reads. cardFunctionInit holds the DisplayPrompt reply and also
        /// serves as the loop state in RebootDevice.
        /// </summary>
        private String hostResponse = null;
        private String confirmationResponse = null;
        private String receivedData = null;        
        private String commandResult = null;
        private String cardFunctionInit = null;
        private String amtPrompt = null;
        private String pinData = null;
        private String sigData = null;
        
        /// <summary>
        /// Parsed from preferences in the constructor and used by SendFile as the retry budget for
        /// a whole upload. It stays 0 when the key is absent, and int.TryParse also writes 0 when
        /// the value is not an integer.
        /// </summary>
        private int rebootCounter;
        /// <summary>
        /// Timeout passed to comm.Send by the user-entry prompts and SendCommand. Other sends use
        /// the wrapper's default timeout or their own value.
        /// </summary>
        private int devTimeout;

        /// <summary>
        /// Created in Connect and never replaced. Any method that sends before Connect has run
        /// dereferences a null reference.
        /// </summary>
        private SerialPortWrapper comm;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="s">CCStrings object contains device strings in the language of choice.</param>
        /// <param name="p">PreferencesCollection object passed from the main application,</param>
        /// <param name="proxy">WebProxy object passed from the main application. Retained for debug purposes only, not used by class.</param>
        public PinPadDevice(CCStrings s, System.Collections.Hashtable p, System.Net.WebProxy proxy)
        {
            // The default is set first, so it still applies when the timeout preference is
            // missing.
            devTimeout = Constants.Get(1204);
            
            this.s = s;
            this.p = p;
            this.proxy = proxy;
            if (p.Contains(StringTable.Get(1751)))
            {
                int.TryParse((string)p[StringTable.Get(1751)], out this.rebootCounter);
            }
            if (p.Contains(StringTable.Get(1793)))
            {
                try
                {
                    // The preference is multiplied by a scaling constant, so "30" gives 30 times
                    // that constant. Convert.ToInt16 throws on text that is not numeric or is
                    // outside the Int16 range. The catch then logs the message and uses a separate
                    // fallback constant instead of keeping the default.
                    this.devTimeout = Convert.ToInt16(p[StringTable.Get(1793)]) * Constants.Get(1208);
                    CCUtil.WriteLog(StringTable.Get(10891) + p[StringTable.Get(1793)]);
                }
                catch (Exception ex)
                {
                    CCUtil.WriteLog(StringTable.Get(10952) + ex.Message);
                    this.devTimeout = Constants.Get(1212);
                }
            }
            // Picks one of two constants depending on whether the preference equals a specific
            // string. ReadDisplayInput uses the result to decide which suffix goes on its message.
            if (p.Contains(StringTable.Get(1845)) && p[StringTable.Get(1845)].Equals(StringTable.Get(8205)))
            {
                emvamtprompt = Constants.Get(1220) != 0;
            }
            else
            {
                this.emvamtprompt = Constants.Get(1216) != 0;
            }
            
        }
        
        internal override bool Connect()
        {
            // Cast straight to string from the preferences table. A missing key yields null, which
            // the check below treats like a blank entry.
            String port = (string)p[StringTable.Get(1479)]; // null or blank is fine for support of automatic COM port selection
                        
            CCUtil.WriteLog(StringTable.Get(9038));
            
            // The available port names are only logged, which helps diagnose a port that fails to
            // open. They do not influence which port is chosen.
            String[] ports = SerialPort.GetPortNames();
            for (int i = Constants.Get(852); i < ports.GetLength(Constants.Get(860)); i += Constants.Get(856))
            {
                CCUtil.WriteLog(StringTable.Get(9083) + ports.GetValue(i));
            }
                                    
            comm = new SerialPortWrapper(p);
            
            if(comm == null)
            {
                CCUtil.WriteLog(StringTable.Get(9110));
                return Constants.Get(864) != 0;
            }
            
            // With no configured port, CCUtil.FindRegistryValue supplies one. A null result ends
            // Connect before any port is opened.
            if ((port == null) || (port.Equals("")))
            {
                port = CCUtil.FindRegistryValue();
                if (port == null)
                {
                    CCUtil.WriteLog(StringTable.Get(9167));
                    return Constants.Get(868) != 0;
                }
            }
            if (!comm.TryOpen(port) )
            {
                CCUtil.WriteLog(StringTable.Get(9214));
                return Constants.Get(872) != 0;
            }
            // connectionID is recorded only after the port opens. DisplayPrompt appends it to the
            // default prompt text.
            connectionID = port;
            forcecancel();
            COM = (Constants.Get(876) != 0);
            // Connect reports the Ping result, so a port that opens but does not answer the status
            // query still counts as a failed connection.
            return Ping();  // tests communication, returns true/false
        }

        public override void disconnect()
        {
            try { 
                // The farewell text uses the same prefix and terminator framing as DisplayPrompt.
                comm.Send(StringTable.Get(9261) + s.Lookup(CCStrings.DEVICE_NO_CONNECTION) + StringTable.Get(1913));
            } catch (TimeoutException) {}
            comm.Close();
            // The port is closed, initialized reset and the log closed even when the farewell
            // message timed out.
            initialized = (Constants.Get(880) != 0);
            CCUtil.CloseLog();
        }
        
        /// <summary>
        /// Shows a reboot status, waits, then sends the reboot text repeatedly until
        /// cardFunctionInit is non-empty. Replies from comm.Send are discarded here. In this method
        /// the field only becomes non-empty when the counter reaches its limit, which logs and
        /// stores a fixed string, so the counter is what ends the loop.
        /// </summary>
        private void RebootDevice()
        {
            statusTextCallbackShow(s.Lookup(CCStrings.APP_REBOOT));
            Thread.Sleep(Constants.Get(884));
            cardFunctionInit = "";
            int i = Constants.Get(888);
            do
            {        
                i += Constants.Get(892);
                try {
                    comm.Send(StringTable.Get(9261) + s.Lookup(CCStrings.DEVICE_REBOOT) + StringTable.Get(1913));
                } catch (TimeoutException) {}
                // If the field has grown past a length constant, it is cleared, the method waits,
                // and the reboot text is sent once more within the same pass.
                if (cardFunctionInit.Length > Constants.Get(896))
                {
                    cardFunctionInit = "";
                    Thread.Sleep(Constants.Get(900));
                    try
                    {
                        comm.Send(StringTable.Get(9261) + s.Lookup(CCStrings.DEVICE_REBOOT) + StringTable.Get(1913));
                    }
                    catch (TimeoutException) { }
                }
                if (i >= Constants.Get(904))
                {
                    CCUtil.WriteLog(StringTable.Get(9294));
                    cardFunctionInit = StringTable.Get(9367);
                }
            }
            while (cardFunctionInit.Length == 0);
            int received;
            // Clears the field and sleeps before checking its length, so this loop waits at least
            // one sleep period before the device is used again.
            do
            {
                cardFunctionInit = "";
                Thread.Sleep(Constants.Get(908));
                received = cardFunctionInit.Length;
            }
            while (received > Constants.Get(912));
            
            // After comm.Reserved, the cached prompt replies are cleared so no reply from before
            // the reboot remains in these fields.
            comm.Reserved();
            cardFunctionInit = "";
            amtPrompt = "";
            pinData = "";
            sigData = "";
        }

        internal override void DisplayPrompt(String message)
        {
            if (message == null)
            {
                // When message is null, a set defaultPrompt wins. Otherwise the localized default
                // prompt, a separator and the connection ID are joined.
                message = defaultPrompt == null ? s.Lookup(CCStrings.DEVICE_DEFAULT_PROMPT) + StringTable.Get(2117) + getConnectionID() : defaultPrompt;
            }
            try
            {
                String m = StringTable.Get(9261) + message + StringTable.Get(1913);
                CCUtil.WriteLog(StringTable.Get(9376) + m);
                // The reply goes into cardFunctionInit. A timeout is swallowed without cancel,
                // which leaves the previous value in place.
                cardFunctionInit = comm.Send(m);
                CCUtil.WriteLog(StringTable.Get(9409) + cardFunctionInit);
            }
            catch (TimeoutException)
            {
            }
        }
                
        internal override String ReadDisplayInput(String message, int timeout)
        {
            String m = StringTable.Get(9442) + message + StringTable.Get(1913);
            // Revision-capable devices with emvamtprompt off get a fixed suffix. Otherwise a
            // timeout at or above a threshold constant is appended as an extra field after the
            // terminator, followed by another terminator. The send itself always waits devTimeout,
            // not the timeout argument.
            if (!emvamtprompt && getPanPadVersion() >= IngenicoBase.REVISION_DISPLAY)
            {
                m = m + StringTable.Get(9477);
            }
            else if (timeout >= Constants.Get(916))
            {
                m = string.Concat(new object[] { m, StringTable.Get(9534), timeout, StringTable.Get(1913) });
            }
            
            try {
                CCUtil.WriteLog(StringTable.Get(9551) + m);
                amtPrompt = comm.Send(m, devTimeout);
                CCUtil.WriteLog(StringTable.Get(9586) + amtPrompt);
            } catch (TimeoutException) {
                // After a timeout, the timeout marker is returned and the pending prompt is
                // cancelled. Callers and IsStatusOk look for this marker.
                amtPrompt = StringTable.Get(9621);
                cancel();
            }
            return amtPrompt;
        }
        
        #region prompt

        internal override String ReadSignatureEntry(String message)
        {
            sigData = "";
            // A null or empty message falls back to the localized signature prompt. The reply, or
            // the timeout marker, becomes the return value.
            if (message == null || message.Length == 0)
            {
                message = s.Lookup(CCStrings.DEVICE_SIGNATURE_ENTRY);
            }
            try
            {
                String m = StringTable.Get(9646) + message + StringTable.Get(1913);
                CCUtil.WriteLog(StringTable.Get(9677) + m);
                sigData = comm.Send(m, devTimeout);
                CCUtil.WriteLog(StringTable.Get(9708) + sigData);
            }
            catch (TimeoutException)
            {
                sigData = StringTable.Get(9621);
                cancel();
            }

            return sigData;
        }

        internal override String ReadPinEntry(String message)
        {
            pinData = "";
            if (message == null || message.Length == 0)
            {
                // Uses the same pattern as signature entry, except the log line after the send is
                // fixed text, so the PIN reply is never written to the log.
                message = s.Lookup(CCStrings.DEVICE_PIN_ENTRY);
            }
            try
            {
                String m = StringTable.Get(9739) + message + StringTable.Get(1913);
                CCUtil.WriteLog(StringTable.Get(9770) + m);
                pinData = comm.Send(m, devTimeout);
                CCUtil.WriteLog(StringTable.Get(9801));
            }
            catch (TimeoutException)
            {
                pinData = StringTable.Get(9621);
                cancel();
            }

            return pinData;
        }

        internal override String ReadManualEntry(String message)
        {
            amtPrompt = "";
            if (message == null || message.Length == 0)
            {
                // Manual entry shares amtPrompt with ReadDisplayInput, and like the PIN read it
                // does not log the reply.
                message = s.Lookup(CCStrings.DEVICE_MANUAL_ENTRY);
            }
            try
            {
                String m = StringTable.Get(9832) + message + StringTable.Get(1913);
                CCUtil.WriteLog(StringTable.Get(9863) + m);
                amtPrompt = comm.Send(m, devTimeout);
                CCUtil.WriteLog(StringTable.Get(9894));
            }
            catch (TimeoutException)
            {
                amtPrompt = StringTable.Get(9621);
                cancel();
            }
            return amtPrompt;
        }

        internal override String ReadLimitedInput(String format)
        {
            int block = Constants.Get(940);
            receivedData = "";
            // An empty or null format returns "" without contacting the device and without
            // changing the result to the timeout marker.
            if (format == null || format.Length == 0) return "";
            try
            {
                String m = StringTable.Get(9925) + format + StringTable.Get(1913);
                // length is the integer quotient of m.Length plus a constant by block, plus a
                // constant. It is the packet count used for splitting and logging.
                int length = (int)Math.Ceiling((double)((m.Length + Constants.Get(944)) / block)) + Constants.Get(948);
                CCUtil.WriteLog(StringTable.Get(9958) + length + StringTable.Get(9975));
                int offset = Constants.Get(952);
                int block_packet = Constants.Get(956);
                // Intermediate chunks are sent only when length exceeds a threshold. Otherwise the
                // whole message goes out below as a single last chunk.
                if (length > Constants.Get(960))
                {
                    block_packet = Constants.Get(964);
                    while (block_packet < length)
                    {
                        // The chunk for packet n starts at (n minus a constant) times block and is
                        // exactly block characters long. Its reply is discarded, and a pause
                        // follows each send.
                        offset = (block_packet - Constants.Get(968)) * block;
                        string chunk = m.Substring(offset, block);
                        CCUtil.WriteLog(StringTable.Get(9988) + block_packet + StringTable.Get(6986) + length + StringTable.Get(10037) + chunk.Length + StringTable.Get(10054) + chunk);
                        comm.Send(chunk, devTimeout, Constants.Get(1008) != 0);
                        System.Threading.Thread.Sleep(Constants.Get(1012));
                        block_packet += Constants.Get(1016);
                    }
                }
                offset = (block_packet - Constants.Get(1020)) * block;
                // The last chunk runs from the computed offset to the end of m, and only its reply
                // becomes the result. It is sent with its own constant timeout rather than
                // devTimeout.
                string lastChunk = m.Substring(offset, m.Length - offset);
                CCUtil.WriteLog(StringTable.Get(10061) + block_packet + StringTable.Get(6986) + length + StringTable.Get(10037) + lastChunk.Length + StringTable.Get(10054) + lastChunk);
                string answer = comm.Send(lastChunk, Constants.Get(1060));
                CCUtil.WriteLog(StringTable.Get(10122) + answer);

                receivedData = answer;
            }
            catch (TimeoutException)
            {
                receivedData = StringTable.Get(9621);
                cancel();
            }
            return receivedData;

        }

        #endregion

        internal override String SendCommand(String src, String dst)
        {
            commandResult = "";
            try
            {
                // The source and destination are joined with a separator inside the usual prefix
                // and terminator.
                String m = StringTable.Get(10155) + src + StringTable.Get(10198) + dst + StringTable.Get(1913);
                CCUtil.WriteLog(StringTable.Get(10219) + m);
                String answer = comm.Send(m, devTimeout);
                CCUtil.WriteLog(StringTable.Get(10262) + answer);
                commandResult = answer;
            }
            catch (TimeoutException)
            {
                commandResult = StringTable.Get(9621);
                cancel();
            }
            return commandResult;
        }
        
        internal override String ReadPendingInput()
        {
            result = "";
            try
            {
                CCUtil.WriteLog(StringTable.Get(10305));
                // The fixed query is sent with the wrapper's default timeout. IsStatusOk and Ping
                // depend on this reply.
                result = comm.Send(StringTable.Get(10354));
                CCUtil.WriteLog(StringTable.Get(10371) + result);
            }
            catch (TimeoutException)
            {
                // A timeout here returns the marker without cancelling. IsStatusOk
                // treats that reply as a failure.
                result = StringTable.Get(9621);
            }
            return result;
        }
        
        internal override bool IsStatusOk()
        {
            versionInfo = ReadPendingInput();
            if (versionInfo != null)
            {
                if (!versionInfo.Equals(""))
                {
                    // A reply containing the timeout marker, compared case-insensitively, ends the
                    // check before any identifier is extracted. A null or empty reply falls
                    // through to the final return, which uses a separate constant.
                    if (versionInfo.IndexOf(StringTable.Get(9621), StringComparison.CurrentCultureIgnoreCase) >= Constants.Get(1092))
                    { //fail
                        return Constants.Get(1096) != 0;
                    }
                    else
                    {
                        // Two values are pulled from the reply by pattern. They are compared only
                        // after initialization, so before that any non-empty, non-marker reply
                        // takes the success branch.
                        String hsnd = CCUtil.ExtractByPattern(versionInfo, StringTable.Get(6923));
                        String authd = CCUtil.ExtractByPattern(versionInfo, StringTable.Get(8190));

                        if (initialized)
                        {
                            // A mismatch in either identifier logs, builds an exception from a
                            // code constant and a message, passes it to brickTerminal, cancels,
                            // and returns. Each exit of this method reads its bool from its own
                            // constant.
                            if (!authkey.Equals(authd) || !hsn.Equals(hsnd))
                            { // security breach, disconnect host
                                CCUtil.WriteLog(StringTable.Get(10404));
                                IngenicoException e = new IngenicoException(Constants.Get(1100), StringTable.Get(8795));
                                brickTerminal(e);
                                cancel();
                                return Constants.Get(1104) != 0;
                            }
                        }
                        return Constants.Get(1108) != 0;
                    }
                }
            }
            return Constants.Get(1112) != 0;
        }
        
        public override bool Ping()
        {
            // Ping is only the status query. Once initialized, it also runs the identifier
            // comparison and can brick the terminal.
            return IsStatusOk();
        }
        
        internal override void ShowText(string keydata)
        {
            CCUtil.WriteLog(StringTable.Get(10445));
            try
            {
                // keydata is sent as given, with no prefix or terminator added. The reply is
                // stored in hostResponse rather than returned, and a timeout stores the marker
                // without cancel.
                string answer = comm.Send(keydata);
                CCUtil.WriteLog(StringTable.Get(10474));
                hostResponse = answer;
            }
            catch (TimeoutException)
            {
                hostResponse = StringTable.Get(9621);
            }
        }
        internal override void ShowLine(string keydata)
        {
            CCUtil.WriteLog(StringTable.Get(10503));
            try
            {
                // Works the same as ShowText, but the reply goes into confirmationResponse.
                string answer = comm.Send(keydata);
                CCUtil.WriteLog(StringTable.Get(10538));
                confirmationResponse = answer;
            }
            catch (TimeoutException)
            {
                confirmationResponse = StringTable.Get(9621);
            }
        }
        internal override void SendWithTimeout(string keydata)
        {
            CCUtil.WriteLog(StringTable.Get(10573));
            try
            {
                // Uses canceltimeout instead of devTimeout. The reply is discarded and a timeout
                // is ignored.
                comm.Send(keydata, canceltimeout);
                CCUtil.WriteLog(StringTable.Get(10604));
            }
            catch (TimeoutException)
            {
            }
        }
        internal override void SendFile(string filename, byte[] imagedata, string retkey)
        {
            String closing = StringTable.Get(10635);
            // One budget covers the whole upload. Each bad reply, from any packet, spends part of
            // it.
            int retries = rebootCounter;
            result = "";
            try
            {
                String data = Convert.ToBase64String(imagedata);
                String ud = StringTable.Get(10648);
                // psize is the frame constant minus the header text length and three fixed
                // overheads. It is the Base64 length each packet carries.
                int psize = Constants.Get(1116) - ud.Length - Constants.Get(1120) - Constants.Get(1124) - Constants.Get(1128);
                // The packet count comes from the Base64 length divided by psize, rounded up, plus
                // a fixed addition. psize is the frame size minus the header text and fixed
                // overheads.
                int numpackets = (int)(Math.Ceiling((double) data.Length / psize) + Constants.Get(1132)); 
                // The header carries the file name, the formatted packet count, the Base64 length
                // and retkey. A reply containing the failure string aborts through the catch
                // below.
                String command = StringTable.Get(10691) + filename + StringTable.Get(10720) + numpackets.ToString(StringTable.Get(10739)) + StringTable.Get(10748) + data.Length + StringTable.Get(10765) + retkey + StringTable.Get(1913);

                try
                {
                    result = comm.Send(command);
                }catch(TimeoutException)
                {
                    result = StringTable.Get(9621);
                }
                
                if (result.Contains(StringTable.Get(6425)))
                {
                    throw new Exception();
                }
                if (statusBarCallbackShow != null)
                {
                    // The progress bar is sized to numpackets and advanced once per acknowledged
                    // packet.
                    statusBarCallbackShow(numpackets);
                }
                for (int i = Constants.Get(1176); i <= numpackets; i += Constants.Get(1200))
                {
                    CCUtil.WriteLog(StringTable.Get(10790) + i.ToString(StringTable.Get(10739)) + StringTable.Get(10817) + numpackets.ToString(StringTable.Get(10739)));
                    String msg = StringTable.Get(10826) + i.ToString(StringTable.Get(10739)) + StringTable.Get(10845);
                    // The last packet is clipped: with 1000 characters of data, psize 300 and
                    // offset 900, length becomes 100.
                    int offset = (i - Constants.Get(1180)) * psize;
                    int length = (offset + psize) > data.Length ? data.Length - offset : psize;
                    String uddata = msg + data.Substring(offset, length) + StringTable.Get(1913);
                    bool resend;
                    do
                    {
                        resend = Constants.Get(1184) != 0;
                        try
                        {
                            result = comm.Send(uddata);
                        }
                        catch (TimeoutException)
                        {
                            result = StringTable.Get(9621);
                        }
                        // A null or empty reply, or one containing either of two failure strings,
                        // triggers a resend of the same packet. A timeout first turns the reply
                        // into the marker string.
                        if (result == null || result.Equals("") || result.Contains(StringTable.Get(6425)) || result.Contains(StringTable.Get(7640)))
                        {
                            // Each upload starts with the budget set in the constructor, shared by
                            // all of its packets, not reset per packet.
                            retries = retries - Constants.Get(1188);
                            // Once the shared budget drops below a constant, a generic exception
                            // aborts the whole upload.
                            if (retries < Constants.Get(1192))
                            {
                                throw new Exception();
                            }
                            resend = Constants.Get(1196) != 0;
                        }
                    }
                    while (resend);
                    if (statusBarCallbackUpdate != null)
                    {
                        statusBarCallbackUpdate();
                    }
                }
                try
                {
                    // The closing message ends the upload. A failure reply aborts before the
                    // device is rebooted.
                    result = comm.Send(closing);
                }
                catch (TimeoutException)
                {
                    result = StringTable.Get(9621);
                }
                if (result.Contains(StringTable.Get(6425)))
                { //fail
                    throw new Exception();
                }
                
                if (statusBarCallbackHide != null)
                {
                    statusBarCallbackHide();
                }
                // The device is rebooted only after every packet and the closing message succeed.
                // Exceptions from RebootDevice also reach the catch below.
                RebootDevice();
            }
            catch (Exception ex)
            {
                try
                {
                    // On any failure the closing message is sent once more, with all errors
                    // ignored. The handler then logs, hides the progress bar and rethrows to the
                    // caller.
                    result = comm.Send(closing);
                }
                catch (Exception)
                {
                }
                CCUtil.WriteLog(StringTable.Get(10862) + ex.Message);
                if (statusBarCallbackHide != null)
                {
                    statusBarCallbackHide();
                }
                throw ex;
            }
        }
    }
}
