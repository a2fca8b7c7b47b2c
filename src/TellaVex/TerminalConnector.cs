/*
 * Turns a settings file into a key/value table and uses that table to open a pin pad connection.
 * loadIniFile reads the file line by line and stores values under fixed keys, decrypting one of
 * them unless its text already contains a marker. It also writes the port-mode key that
 * SerialPortWrapper reads. connectIngenico then reads that table to turn on logging, load display
 * strings and build an optional proxy. It tries one device class and then a second, and throws if
 * neither connects.
 */
using System;
using System.IO;
using System.Collections;
using System.Net;
using System.Web;
using App.TerminalLink;

namespace TellaVex
{
    /// <summary>
    /// Builds the pin pad connection from the settings table that loadIniFile returns. The text
    /// table and the proxy are static, so every call replaces the values left by the previous one,
    /// and settings without a proxy leave none.
    /// </summary>
    public class TerminalConnector
    {
        private static CCStrings strings;
        private static WebProxy webProxy = null;

        /// <summary>
        /// Expects a table shaped like loadIniFile's result. A missing display-strings entry gives
        /// null to CCStrings, because the as cast yields null.
        /// </summary>
        public static IngenicoBase connectIngenico(Hashtable p)
        {
            if (p[StringTable.Get(265)] != null)
            {
                // Logging starts only when the flag holds this exact text, which loadIniFile
                // stores when a line starts with the logging prefix.
                if (p[StringTable.Get(265)].Equals(StringTable.Get(276)))
                    CCUtil.InitializeLog();
            }
            
            CCUtil.WriteLog(StringTable.Get(285));
            strings = new CCStrings(p[StringTable.Get(344)] as string);

            // Reset first so that settings without a proxy do not reuse the proxy from an earlier
            // call.
            webProxy = null;
            if (p.Contains(StringTable.Get(363)))
            {
                // A proxy is built only when both the address and the second proxy entry are
                // present. If only one of them is present, no proxy is used.
                if (p.Contains(StringTable.Get(384)))
                {
                    // Without an explicit auth-type entry, the default is the same text that turns
                    // logging on.
                    string proxyAuthType = StringTable.Get(276);
                    if (p.ContainsKey(StringTable.Get(405)))
                    {
                        proxyAuthType = p[StringTable.Get(405)].ToString();
                    }
                    webProxy = CCUtil.CreateWebProxy(p[StringTable.Get(363)].ToString(), p[StringTable.Get(384)].ToString(), proxyAuthType);
                }
            }
            CCUtil.WriteLog(StringTable.Get(442));
            // The device types are tried in a fixed order with the same strings, table and proxy,
            // and a Connect that returns false moves on to the next one. Exceptions thrown by
            // Connect are not caught here.
            IngenicoBase ingenicoBase = new PinPadDevice(strings, p, webProxy);
            if (!ingenicoBase.Connect())
            {
                CCUtil.WriteLog(StringTable.Get(505));
                ingenicoBase = new PanPadTerminal(strings, p, webProxy);

                if (!ingenicoBase.Connect())
                {
                    CCUtil.WriteLog(StringTable.Get(592));
                    throw new IngenicoException(StringTable.Get(669));
                }
            }

            // The initial prompt is shown only on the device that connected.
            ingenicoBase.DisplayPrompt(strings.Lookup(CCStrings.DEVICE_INIT));
            return ingenicoBase;
        }

        /// <summary>
        /// Returns null when the file does not exist or when the decrypted entry is missing or
        /// empty. Otherwise it returns the filled table.
        /// </summary>
        public static Hashtable loadIniFile(String iniFileName)
        {
            // Defaults that are stored even when no matching line appears. A matching line
            // replaces them, and because they are locals, a later line replaces an earlier one
            // instead of failing.
            string line1 = StringTable.Get(728);
            string portModeLine = StringTable.Get(783);
            if (!File.Exists(iniFileName))
                return null;
            // The file is read whole and closed at once, so an exception during parsing leaves no
            // file handle open.
            StringReader reader = new StringReader(File.ReadAllText(iniFileName));
            Hashtable iniSettings = new Hashtable();

            while (reader.Peek() != Constants.Get(260))
            {
                string text = reader.ReadLine();
                // Lines shorter than the minimum length, and lines starting with the skip prefix,
                // add nothing.
                if (text.Length >= Constants.Get(136))
                {
                    if (!text.StartsWith(StringTable.Get(792)))
                    {
                        // Every occurrence of this text is removed before prefix matching and
                        // value extraction.
                        text = text.Replace(StringTable.Get(795), "");
                        string str = "";
                        // Each line is tested against every prefix, with no else-if. Each match
                        // calls Hashtable.Add, which throws ArgumentException if the same key was
                        // already added, for example when two lines share one prefix.
                        if (text.StartsWith(StringTable.Get(798)))
                        {
                            // The value starts at a fixed offset past the first separator. If the
                            // separator is absent, IndexOf returns -1 and the start becomes the
                            // offset minus one, counted from the line start.
                            str = text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(140));
                            // Text containing the marker is stored as written, and any other value
                            // is passed through DecryptString.
                            if (!str.Contains(StringTable.Get(810)))
                            {
                                str = CCUtil.DecryptString(str);
                            }
                            // This is the key that the emptiness check after the loop tests.
                            iniSettings.Add(StringTable.Get(819), str);
                        }
                        if (text.StartsWith(StringTable.Get(826)))
                            iniSettings.Add(StringTable.Get(837), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(144)));
                        if (text.StartsWith(StringTable.Get(846)))
                            iniSettings.Add(StringTable.Get(363), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(148)));
                        if (text.StartsWith(StringTable.Get(869)))
                            iniSettings.Add(StringTable.Get(384), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(152)));
                        if (text.StartsWith(StringTable.Get(892)))
                            iniSettings.Add(StringTable.Get(405), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(156)));
                        if (text.StartsWith(StringTable.Get(931)))
                            iniSettings.Add(StringTable.Get(265), StringTable.Get(276));
                        if (text.StartsWith(StringTable.Get(944)))
                            iniSettings.Add(StringTable.Get(973), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(160)));
                        if (text.StartsWith(StringTable.Get(1000)))
                            iniSettings.Add(StringTable.Get(1015), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(164)));
                        if (text.StartsWith(StringTable.Get(1028)))
                            iniSettings.Add(StringTable.Get(1041), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(168)));
                        if (text.StartsWith(StringTable.Get(1052)))
                            iniSettings.Add(StringTable.Get(1067), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(172)));
                        if (text.StartsWith(StringTable.Get(1080)))
                            iniSettings.Add(StringTable.Get(1101), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(176)));
                        if (text.StartsWith(StringTable.Get(1120)))
                            iniSettings.Add(StringTable.Get(344), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(180)));
                        if (text.StartsWith(StringTable.Get(1141)))
                            iniSettings.Add(StringTable.Get(1162), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(184)));
                        if (text.StartsWith(StringTable.Get(1181)))
                            iniSettings.Add(StringTable.Get(1192), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(188)));
                        if (text.StartsWith(StringTable.Get(1201)))
                            iniSettings.Add(StringTable.Get(1208), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(192)));
                        if (text.StartsWith(StringTable.Get(1213)))
                            iniSettings.Add(StringTable.Get(1232), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(196)));
                        if (text.StartsWith(StringTable.Get(1249)))
                            iniSettings.Add(StringTable.Get(1274), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(200)));
                        if (text.StartsWith(StringTable.Get(1297)))
                            iniSettings.Add(StringTable.Get(1322), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(204)));
                        if (text.StartsWith(StringTable.Get(1345)))
                            iniSettings.Add(StringTable.Get(1370), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(208)));
                        if (text.StartsWith(StringTable.Get(1393)))
                            iniSettings.Add(StringTable.Get(1418), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(212)));
                        if (text.StartsWith(StringTable.Get(1441)))
                            line1 = text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(216));
                        if (text.StartsWith(StringTable.Get(1456)))
                            iniSettings.Add(StringTable.Get(1479), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(220)));
                        // A line with this prefix fills two keys, each taken with its own offset
                        // from the same separator.
                        if (text.StartsWith(StringTable.Get(1500)))
                            iniSettings.Add(StringTable.Get(1529), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(224)));
                        if (text.StartsWith(StringTable.Get(1500)))
                            iniSettings.Add(StringTable.Get(1564), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(228)));
                        if (text.StartsWith(StringTable.Get(1599)))
                            portModeLine = text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(232));
                        if (text.StartsWith(StringTable.Get(1618)))
                            iniSettings.Add(StringTable.Get(1637), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(236)));
                        if (text.StartsWith(StringTable.Get(1654)))
                            iniSettings.Add(StringTable.Get(1677), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(240)));
                        if (text.StartsWith(StringTable.Get(1698)))
                            iniSettings.Add(StringTable.Get(1717), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(244)));
                        if (text.StartsWith(StringTable.Get(1734)))
                            iniSettings.Add(StringTable.Get(1751), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(248)));
                        if (text.StartsWith(StringTable.Get(1766)))
                            iniSettings.Add(StringTable.Get(1793), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(252)));
                        if (text.StartsWith(StringTable.Get(1818)))
                            iniSettings.Add(StringTable.Get(1845), text.Substring(text.IndexOf(StringTable.Get(807)) + Constants.Get(256)));
                    }
                }
            }
            // These keys are not set inside the loop, so adding them here cannot collide.
            iniSettings.Add(StringTable.Get(1870), line1);
            // The port mode is stored wrapped in fixed prefix and suffix text, and this combined
            // value is what SerialPortWrapper uses as its mode.
            iniSettings.Add(StringTable.Get(1883), StringTable.Get(1900) + portModeLine + StringTable.Get(1913));
            reader.Close();
            // The Hashtable indexer returns null for an absent key, so this covers both a missing
            // entry and an empty one.
            if (iniSettings[StringTable.Get(819)] == null || iniSettings[StringTable.Get(819)].Equals(""))
            {
                // Builds the log message from parts. Null parts, such as the entry not yet set by
                // this point, add empty text in string.Concat.
                Object[] item = new Object[Constants.Get(264)];
                item[Constants.Get(268)] = StringTable.Get(1918);
                item[Constants.Get(272)] = iniSettings[StringTable.Get(819)];
                item[Constants.Get(276)] = StringTable.Get(1995);
                item[Constants.Get(280)] = iniSettings[StringTable.Get(2010)];
                CCUtil.WriteLog(string.Concat(item));
                return null;
            }
            else
            {
                // Copies the value under the second key, so both keys hold the same text in the
                // returned table.
                iniSettings[StringTable.Get(2010)] = iniSettings[StringTable.Get(819)];
            }
            return iniSettings;
        }
    }
}
