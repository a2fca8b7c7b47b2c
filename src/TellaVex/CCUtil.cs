/*
 * Static helpers for the payment client: HTTP calls to the gateway, pulling values out of XML-like
 * text, hashing, decrypting a stored string, an optional debug log, a serial-port lookup in the
 * registry and a card-number check. The static constructor runs before any member is used; it
 * fixes the user-agent string and forces TLS 1.2 for the process. The network methods send an
 * X-Authorization header, and DownloadBytes and PostText turn an HTTP error body into a terminal
 * exception by way of the tag extractors. The debug log is shared state: WriteLog records nothing
 * until InitializeLog has opened the file, and CloseLog stops it.
 */
using System;
using System.IO;
using System.Net;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace TellaVex
{
    /// <summary>
    /// Every member is static, so callers share one user agent, one passphrase and salt, and one
    /// log writer.
    /// </summary>
    public class CCUtil
    {


        /// <summary>
        /// Salt and Passphrase feed the Rfc2898DeriveBytes key derivation in DecryptString, so
        /// changing either makes earlier ciphertext undecryptable.
        /// </summary>
        internal static byte[] Salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
        internal static string Passphrase = "PASSPHRASE_PLACEHOLDER";
        /// <summary>
        /// Only a starting value; the static constructor overwrites it with a versioned string
        /// before any request is sent.
        /// </summary>
        internal static string UserAgent = "TellaVex2.0";
        /// <summary>
        /// debugFlag gates WriteLog; it is true only while errorLog holds an open writer from
        /// InitializeLog.
        /// </summary>
        private static bool debugFlag = false;
        private static StreamWriter errorLog = null;

        static CCUtil()
        {
            //If we build the TellaVex application(compile source code) then determine our version programmatically i.e. use our assembly information
            //which is under Project -> TellaVex Properties... -> Application(tab) -> Assembly Information... -> Assembly Version
            try
            {
                // GetEntryAssembly can return null when there is no managed entry point, and the
                // resulting exception falls through to the file-version lookup below.
                System.Version version = Assembly.GetEntryAssembly().GetName().Version;
                UserAgent = "PanPad v2.0 beta " + version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision;
            }
            catch (Exception)
            {
                //if we determine the version in the above manner generate exception .i.e. we don't have access to our own assembly
                //then determine our version programmatically i.e. use our file information
                try
                {
                    // The file is looked up relative to the current working directory, so a
                    // different start folder sends this into the final fallback.
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo("PanPad.exe");
                    UserAgent = "PanPad v2.0 beta " + fileVersionInfo.FileVersion;
                }
                catch (Exception)
                {
                    UserAgent = "PanPad v2.0 beta(Invalid Ver)";
                }
            }

            // ServicePointManager is process-wide, so this setting also affects every other HTTP
            // call the process makes.
            try
            {
                //Set to TLS 1.2
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            }
            catch (Exception ex)
            {
                //Log our error
                try
                {
                    // Creating an event source needs elevated rights; if it or the write fails,
                    // the failure is swallowed and the TLS error goes unrecorded.
                    if (!System.Diagnostics.EventLog.SourceExists(UserAgent))
                        System.Diagnostics.EventLog.CreateEventSource(UserAgent, "TellaVex");

                    System.Diagnostics.EventLog.WriteEntry(UserAgent, "Failed to set TLS 1.2, PanPad may not communicate correctly with the payment gateway. [" + ex.Message);
                }
                catch (Exception)
                {
                    //Do Nothing
                }
            }

        }

        //Return a web proxy if the host,port are not null
        internal static WebProxy CreateWebProxy(string pHost, string pPort, string pProxyAuthType)
        {
            // Returns null unless both host and port are given; the send methods treat a null
            // proxy as a direct connection.
            WebProxy proxyObj = null;

            if (pHost != null)
            {
                if (pPort != null)
                {
                    // Convert.ToInt32 throws FormatException for a non-numeric port, and the
                    // Equals call below throws if pProxyAuthType is null, so callers must supply
                    // all three together.
                    proxyObj = new WebProxy(pHost, Convert.ToInt32(pPort));
                    // Both branches end with UseDefaultCredentials set; the Basic branch only
                    // differs by assigning an empty CredentialCache first.
                    if (pProxyAuthType.Equals("Basic"))
                    {
                        proxyObj.Credentials = new CredentialCache();
                        proxyObj.UseDefaultCredentials = true;
                    }
                    else
                    {
                        proxyObj.UseDefaultCredentials = true;
                    }
                }
            }

            return proxyObj;
        }

        /// <summary>
        /// Errors are returned rather than thrown: any exception becomes a string starting "Failed
        /// to post request. [", so callers must test the text before treating it as a gateway
        /// reply.
        /// </summary>
        internal static string SendPostRequest(string serverName, WebProxy proxy, string merchantID, string requestMessage, string prefsXML, string permXML, string useMedia, string authStr, int expectedDuration, string userParam1)
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(serverName + "/POSServer.asp");

                if (proxy != null)
                {
#pragma warning disable 0612, 618
                    httpWebRequest.Proxy = proxy;
#pragma warning restore 0612, 618
                }

                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers.Add("X-Authorization", authStr);
                httpWebRequest.UserAgent = UserAgent;

                // Only requestMessage is URL-encoded here; merchantID goes into the form body as
                // given.
                string requestMessageStr = "merchantID=" + merchantID + "&requestMessage=" + HttpUtility.UrlEncode(requestMessage);

                // The optional fields and the duration are added only for the POSServer merchant
                // ID; other callers send just merchantID and requestMessage.
                if (merchantID.Equals("POSServer"))
                {
                    if (prefsXML != null)
                        requestMessageStr = requestMessageStr + "&prefsXML=" + HttpUtility.UrlEncode(prefsXML);
                    if (permXML != null)
                        requestMessageStr = requestMessageStr + "&permXML=" + HttpUtility.UrlEncode(permXML);

                    if (userParam1 != null)
                        requestMessageStr = requestMessageStr + "&userParam1=" + HttpUtility.UrlEncode(userParam1);

                    // An empty useMedia is treated like null and the field is left out.
                    if (useMedia != null)
                    {
                        if (useMedia.Length != 0)
                            requestMessageStr = requestMessageStr + "&useMedia=" + HttpUtility.UrlEncode(useMedia);
                    }

                    requestMessageStr = requestMessageStr + "&duration=" + expectedDuration;
                }

                // The form body always ends with "&", e.g. "merchantID=X&requestMessage=abc&".
                requestMessageStr = requestMessageStr + "&";

                WriteLog("Request -> " + requestMessageStr);

                // ASCII is safe for the encoded values, and ContentLength below must match this
                // byte count for the write to succeed.
                byte[] requestBytes = Encoding.ASCII.GetBytes(requestMessageStr);

                httpWebRequest.ContentLength = requestBytes.Length;

                Stream requestStream = httpWebRequest.GetRequestStream();
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();

                WebResponse webResponse = httpWebRequest.GetResponse();

                if (webResponse == null)
                    return null;

                // Disposing the response closes its stream, so the reader is read completely
                // before the using block ends.
                using (webResponse)
                    return new StreamReader(webResponse.GetResponseStream()).ReadToEnd().Trim();
            }
            catch (Exception ex)
            {
                return "Failed to post request. [" + ex.ToString();
            }
        }

        /// <summary>
        /// Convenience overload that leaves prefs, permissions, media and userParam1 as null, so
        /// none of those fields are sent.
        /// </summary>
        internal static string SendPostRequest(string serverName, WebProxy proxy, string merchantID, string requestMessage, string authStr, int expectedDuration)
        {
            return SendPostRequest(serverName, proxy, merchantID, requestMessage, null, null, null, authStr, expectedDuration, null);
        }

        /// <summary>
        /// Performs a GET and returns the whole body as bytes; an HTTP error with a body is
        /// rethrown as a terminal exception built from that body.
        /// </summary>
        internal static byte[] DownloadBytes(WebProxy proxy, string urlStr, string authStr)
        {
            int totalBytesRead = 0;
            Stream responseStream = null;
            MemoryStream m = null;
            WebResponse webResponse = null;

            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(urlStr);

                if (proxy != null)
                {
#pragma warning disable 0612, 618
                    httpWebRequest.Proxy = proxy;
#pragma warning restore 0612, 618
                }

                httpWebRequest.Headers.Add("X-Authorization", authStr);
                httpWebRequest.UserAgent = UserAgent;

                if (httpWebRequest != null)
                {
                    webResponse = httpWebRequest.GetResponse();
                    if (webResponse != null)
                    {
                        responseStream = webResponse.GetResponseStream();
                        m = new MemoryStream();

                        // Reads in 16 KB chunks until Read returns 0; a 40,000-byte body takes
                        // three full or partial reads plus the final zero read.
                        byte[] buffer = new byte[16384];

                        int bytesRead;

                        do
                        {
                            bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                            m.Write(buffer, 0, bytesRead);
                            totalBytesRead += bytesRead;
                        }

                        while (bytesRead > 0);
                    }
                }
            }
            catch (WebException wex)
            {
                WriteLog("Logging REST Connection Error [" + wex.Message + "] to -> " + urlStr);

                // When the server answered with an error status, its body is parsed for code and
                // message; without a response, such as a DNS or connect failure, the WebException
                // itself propagates.
                if (wex.Response != null)
                    using (WebResponse errorResponse = wex.Response)
                        throw CreateTerminalException(new StreamReader(errorResponse.GetResponseStream()).ReadToEnd());
                else
                    throw wex;
            }
            catch (Exception ex)
            {
                WriteLog("Failed REST Request[" + ex.Message);
                throw;
            }

            finally
            {
                if (webResponse != null)
                    webResponse.Close();

                if (responseStream != null)
                    responseStream.Close();

                // Closing the MemoryStream here does not stop ToArray below, which still returns
                // the buffered bytes after Close.
                if (m != null)
                    m.Close();
            }

            if (m != null)
                return m.ToArray();
            else
                return null;
        }

        /// <summary>
        /// Posts a form body and returns the response text, or an empty string if no response
        /// object was produced; HTTP errors are handled as in DownloadBytes.
        /// </summary>
        internal static string PostText(WebProxy proxy, string url, string authStr, string requestMessageStr)
        {
            StreamWriter writerStream = null;
            StreamReader readerStream = null;
            WebResponse webResponse = null;
            string returnTempStr = "";

            WebRequest webRequest = null;

            try
            {
                webRequest = WebRequest.Create(url);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                // ContentLength is the character count, which matches the byte count from the
                // ASCII encoding below only while the body is all ASCII.
                webRequest.ContentLength = requestMessageStr.Length;
                if (proxy != null)
                {
#pragma warning disable 0612, 618
                    webRequest.Proxy = proxy;
#pragma warning restore 0612, 618
                }

                webRequest.Headers.Add("X-Authorization", authStr);

                if (webRequest != null)
                {
                    Stream requestStream = webRequest.GetRequestStream();

                    byte[] requestBytes = Encoding.ASCII.GetBytes(requestMessageStr);

                    requestStream.Write(requestBytes, 0, requestBytes.Length);
                    requestStream.Close();

                    webResponse = webRequest.GetResponse();

                    if (webResponse != null)
                    {
                        readerStream = new StreamReader(webResponse.GetResponseStream());

                        returnTempStr = readerStream.ReadToEnd();
                    }
                }
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                    using (WebResponse errorResponse = wex.Response)
                        throw CreateTerminalException(new StreamReader(errorResponse.GetResponseStream()).ReadToEnd());
                else
                    throw wex;
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
                throw;
            }
            finally
            {
                if (readerStream != null)
                    readerStream.Close();

                if (writerStream != null)
                    writerStream.Close();

                if (webResponse != null)
                    webResponse.Close();
            }

            return returnTempStr;
        }

        /// <summary>
        /// For ResponseCode a regex is used; for any other tag the text after the first "tag&gt;"
        /// up to the next "&lt;" is returned, or "" when the tag is not found.
        /// </summary>
        internal static string ExtractByPattern(string xmlString, string tagName)
        {
            string returnStr = "";

            if (tagName.Equals("ResponseCode"))
            {
                if (xmlString != null && tagName != null)
                {
                    // Groups: 1 is the rest of the opening tag, 2 the text, 3 the closing tag;
                    // "<ResponseCode>00</ResponseCode>" yields "00".
                    System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(tagName + "([^>]*>)([^<]*)(</ResponseCode>)");
                    System.Text.RegularExpressions.Match match = regex.Match(xmlString);

                    if (match.Success)
                    {
                        if (match.Groups.Count == 4)
                        {
                            returnStr = match.Groups[2].Captures[0].ToString();
                        }
                    }
                }
            }
            else
            {
                // Example: xml "<a><code>12</code></a>" with tag "code" finds "code>" at 4, moves
                // start to 9, finds "<" at 11 and returns "12"; if no "<" follows, Substring
                // throws.
                int startPos = xmlString.IndexOf(tagName + ">");

                // A match at index 0 is treated as not found, so the text must have something such
                // as "<" before the tag name.
                if (startPos > 0)
                {
                    startPos = startPos + tagName.Length + 1;
                    int endPos = xmlString.IndexOf("<", startPos);
                    returnStr = xmlString.Substring(startPos, endPos - startPos);
                }
            }

            return returnStr;
        }

        /// <summary>
        /// Like the non-regex path of ExtractByPattern but stops at the next "&lt;/" rather than
        /// "&lt;", so nested markup inside the element is kept; null input returns "".
        /// </summary>
        internal static string ExtractBetween(string xml, string tagName)
        {
            string returnStr = "";

            if (xml != null)
            {
                if (tagName != null)
                {
                    int startPos = xml.IndexOf(tagName + ">");

                    if (startPos > 0)
                    {
                        startPos = startPos + tagName.Length + 1;
                        int endPos = xml.IndexOf("</", startPos);
                        returnStr = xml.Substring(startPos, endPos - startPos);
                    }
                }
            }

            return returnStr;
        }

        /// <summary>
        /// Builds the exception from the error body's code and message; if code is missing or not a
        /// valid short, TryParse leaves it at 0.
        /// </summary>
        private static IngenicoException CreateTerminalException(string errorXml)
        {
            string cceStr = ExtractBetween(errorXml, "devno");
            string codeStr = ExtractBetween(errorXml, "code");
            string messageStr = ExtractBetween(errorXml, "message");
            short code;
            short.TryParse(codeStr, out code);
            return new IngenicoException(code, messageStr);
        }

        //Convert a byte array to a string
        private static string ToHex(byte[] chkSumBytes)
        {
            // Each byte becomes two lowercase hex digits, e.g. {0x0A, 0xFF} gives "0aff".
            StringBuilder retStr = new StringBuilder(chkSumBytes.Length * 2);

            foreach (byte b in chkSumBytes)
            {
                retStr.AppendFormat("{0:x2}", b);
            }

            return retStr.ToString();
        }

        //Create Error Logging file
        internal static void InitializeLog()
        {
            // The file is opened in the current directory and named after the machine, and an
            // existing file is overwritten; if opening fails, logging simply stays off.
            try
            {
                debugFlag = true;
                errorLog = new StreamWriter("tellavex_" + Environment.MachineName + ".log");
                errorLog.AutoFlush = true;
                debugFlag = true;

            }
            catch (Exception)
            {
                debugFlag = false;
            }
        }

        //Dispose Error Logging file
        internal static void CloseLog()
        {
            try
            {
                // Clearing the flag first keeps later WriteLog calls from touching the closed
                // writer.
                debugFlag = false;

                if (errorLog != null)
                    errorLog.Close();
            }
            catch (Exception)
            {
            }
        }

        //Write to Error Logging file
        internal static void WriteLog(string strg)
        {
            try
            {
                DateTime currentDateTime = DateTime.Now;

                if (debugFlag)
                    errorLog.WriteLine(currentDateTime + " " + strg);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hashes procData + tran_receipt + procData with MD5; for lengths 3 and 5 the buffer is 11
        /// bytes, with procData at 0–2, the receipt at 3–7 and procData again at 8–10. Returns
        /// lowercase hex, or null if hashing throws.
        /// </summary>
        internal static string ComputeSaltedHash(byte[] procData, byte[] tran_receipt)
        {
            byte[] hashData = new byte[(procData.Length * 2) + tran_receipt.Length];

            System.Array.Copy(procData, 0, hashData, 0, procData.Length);
            System.Array.Copy(tran_receipt, 0, hashData, procData.Length, tran_receipt.Length);
            System.Array.Copy(procData, 0, hashData, procData.Length + tran_receipt.Length, procData.Length);

            try
            {
                MD5CryptoServiceProvider cryptoTransform = new MD5CryptoServiceProvider();

                return ToHex(cryptoTransform.ComputeHash(hashData));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the HMAC-SHA256 of data as 64 lowercase hex characters, or null if construction
        /// or hashing throws.
        /// </summary>
        internal static string ComputeHmacSha256(byte[] key, byte[] data)
        {
            try
            {
                HMACSHA256 myhmacsha256 = new HMACSHA256(key);
                return ToHex(myhmacsha256.ComputeHash(data));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Expects Base64 text whose bytes are a 4-byte IV length, the IV, then the AES ciphertext;
        /// the key is derived again on each call from Passphrase and Salt.
        /// </summary>
        internal static string DecryptString(string text)
        {
            if (String.IsNullOrEmpty(text))
                throw new ArgumentNullException("Ciphertext is null");

            RijndaelManaged rijAlg = null;
            String plaintext = null;
            try
            {
                Rfc2898DeriveBytes rdb = new Rfc2898DeriveBytes(Passphrase, Salt);
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(text)))
                {
                    // Create a decrytor to perform the stream transform.
                    rijAlg = new RijndaelManaged();
                    // KeySize defaults to 256 bits here, so 32 derived bytes become the key.
                    rijAlg.Key = rdb.GetBytes(rijAlg.KeySize / 8);
                    // ReadIv advances the stream past the length and IV, so the CryptoStream below
                    // starts exactly at the ciphertext.
                    rijAlg.IV = ReadIv(ms);// Get the initialization vector from the encrypted stream

                    ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);
                    using (CryptoStream cryptoStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(cryptoStream))
                        {
                            // Read the decrypted bytes from the decrypting stream and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (rijAlg != null)
                    rijAlg.Clear();
            }

            return plaintext;
        }

        /// <summary>
        /// The length prefix is read with BitConverter in the machine's byte order; on
        /// little-endian hardware bytes 10 00 00 00 mean a 16-byte IV.
        /// </summary>
        internal static byte[] ReadIv(Stream ms)
        {
            // Get's the IV from the given Stream
            byte[] len = new byte[4];

            // A single Read may return fewer bytes than asked; a short read on either the prefix
            // or the IV is treated as a malformed stream.
            if (ms.Read(len, 0, len.Length) != len.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }

            byte[] ba = new byte[BitConverter.ToInt32(len, 0)];

            if (ms.Read(ba, 0, ba.Length) != ba.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }

            return ba;
        }

        /// <summary>
        /// Under SERIALCOMM each value maps a device name to its port name; the port of the first
        /// value whose name contains "usbserial", ignoring case, is returned, otherwise null.
        /// </summary>
        internal static string FindRegistryValue()
        {
            try
            {
                WriteLog("Looking at registry...");
                // OpenSubKey returns null if the key is absent; the resulting exception on the
                // next line is caught below and the method returns null.
                using (Microsoft.Win32.RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM\"))
                {
                    WriteLog("Subkey Count:" + parentKey.SubKeyCount);

                    foreach (string name in parentKey.GetValueNames())
                    {
                        WriteLog("Value Key Name:" + name);

                        if (name.ToLower().Contains("usbserial"))
                        {
                            return parentKey.GetValue(name).ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("Exception -> " + ex.Message);
                WriteLog("Likely don't have permission to access registry ... please check");
            }

            return null;
        }

        // Check to see if a string passes the Luhn formula (or MOD10) for checking the validity of a credit card number.
        public static bool Luhnsum(string CCNumber)
        {
            // Processes digits from the right, doubling every second one; e.g. "59": 9 adds 9,
            // then 5 doubles to 10, minus 9 gives 1, sum 10, so it passes.
            int sum = 0;
            int NumDigits;
            int i;
            int CompNum;
            bool Double = false;

            // Get Digit Count
            NumDigits = CCNumber.Length;

            // Run digits through our Double and add process

            for (i = NumDigits; i >= 1; i--)

            {
                string DigitString = CCNumber.Substring(i - 1, 1);
                // Any non-digit, including spaces or dashes, fails the whole check at once.
                if (!char.IsDigit(DigitString, 0))
                    return false;
                CompNum = int.Parse(DigitString);
                if (Double)
                {
                    CompNum = CompNum * 2;
                    if (CompNum > 9)
                        CompNum = CompNum - 9;
                }
                sum = sum + CompNum;
                Double = !Double;
            }
            // Our Final Check
            if (NumDigits > 0 && sum % 10 == 0)
                return true;
            else
                return false;
        }

    }
}
