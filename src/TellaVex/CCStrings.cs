/*
 * Builds a shared table of user-facing prompt and error texts and resolves a key to display text.
 * The constructor fills two static NameValueCollections: per-culture overrides read from an
 * optional resource file, and fixed defaults pairing each public field with a private one. Both
 * fill steps sit behind a count check on the default map, so later instances normally reuse what
 * the first one loaded. Lookup prefers an override, falls back to the default, throws when neither
 * is usable, then applies one text replacement and cuts the result to the length held in
 * _smsDisplayMax.
 */
namespace TellaVex
{
    using App.TerminalLink;
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Resources;

    public class CCStrings
    {
        /// <summary>
        /// Read once when the type initializes and shared by every instance; Lookup cuts any longer
        /// text to exactly this many characters.
        /// </summary>
        private static int _smsDisplayMax = Constants.Get(360);
        /// <summary>
        /// Each public field's text is a key in the default map, and Lookup expects one of these
        /// values. An override in the resource file takes effect only if its resource name equals
        /// one of these texts.
        /// </summary>
        public static readonly string DEVICE_DEFAULT_PROMPT = StringTable.Get(2120);
        public static readonly string APP_DEFAULT_PROMPT = StringTable.Get(2159);
        public static readonly string DEVICE_SWIPE_CREDIT = StringTable.Get(2192);
        public static readonly string DEVICE_EMV_CREDIT = StringTable.Get(2227);
        public static readonly string DEVICE_EMV_NFC_CREDIT = StringTable.Get(2258);
        public static readonly string APP_SWIPE_CREDIT = StringTable.Get(2295);
        public static readonly string DEVICE_SWIPE_DEBIT = StringTable.Get(2324);
        public static readonly string DEVICE_EMV_DEBIT = StringTable.Get(2357);
        public static readonly string DEVICE_EMV_NFC_DEBIT = StringTable.Get(2386);
        public static readonly string APP_SWIPE_DEBIT = StringTable.Get(2421);
        public static readonly string APP_CONFIRMATION = StringTable.Get(2448);
        public static readonly string DEVICE_EMV = StringTable.Get(2479);
        public static readonly string APP_EMV = StringTable.Get(2498);
        public static readonly string DEVICE_MANUAL_ENTRY = StringTable.Get(2521);
        public static readonly string APP_MANUAL_ENTRY = StringTable.Get(2556);
        public static readonly string DEVICE_PIN_ENTRY = StringTable.Get(2585);
        public static readonly string APP_PIN_ENTRY = StringTable.Get(2614);
        public static readonly string DEVICE_SIGNATURE_ENTRY = StringTable.Get(2637);
        public static readonly string APP_SIGNATURE_ENTRY = StringTable.Get(2678);
        public static readonly string APP_GETTING_TOKEN = StringTable.Get(2713);
        public static readonly string APP_ACCEPTED = StringTable.Get(2744);
        public static readonly string APP_CANCELLED = StringTable.Get(2767);
        public static readonly string APP_CANCELLING = StringTable.Get(2792);
        public static readonly string APP_TOKEN_READY = StringTable.Get(2819);
        public static readonly string APP_ERROR = StringTable.Get(2846);
        public static readonly string APP_CS_ERROR = StringTable.Get(2863);
        public static readonly string APP_DEVICE_NOT_FOUND_ERROR = StringTable.Get(2884);
        public static readonly string APP_DEVICE_FOUND = StringTable.Get(2929);
        public static readonly string APP_DEVICE_CONNECTING = StringTable.Get(2958);
        public static readonly string APP_PORT_ERROR = StringTable.Get(2997);
        public static readonly string APP_SOCKET_ERROR = StringTable.Get(3022);
        public static readonly string APP_DEVICE_ERROR = StringTable.Get(3051);
        public static readonly string APP_TITLE = StringTable.Get(3080);
        public static readonly string APP_BUTTON_READ_CARD = StringTable.Get(3097);
        public static readonly string APP_BUTTON_CREDIT = StringTable.Get(3132);
        public static readonly string APP_BUTTON_DEBIT = StringTable.Get(3163);
        public static readonly string APP_BUTTON_EMV = StringTable.Get(3192);
        public static readonly string APP_BUTTON_MANUAL = StringTable.Get(3217);
        public static readonly string APP_EMV_AMOUNT = StringTable.Get(3248);
        public static readonly string APP_CONFIRM_AMOUNT = StringTable.Get(3273);
        public static readonly string DEVICE_CONFIRM_AMOUNT = StringTable.Get(3306);
        public static readonly string DEVICE_NO_CONNECTION = StringTable.Get(3345);
        public static readonly string APP_SERVER_NOT_FOUND_ERROR = StringTable.Get(3382);
        public static readonly string APP_DOWNLOADING_UPDATE = StringTable.Get(3417);
        public static readonly string DEVICE_DOWNLOADING_UPDATE = StringTable.Get(3458);
        public static readonly string APP_DISABLED = StringTable.Get(3505);
        public static readonly string DEVICE_DISABLED = StringTable.Get(3528);
        public static readonly string APP_REBOOT = StringTable.Get(3557);
        public static readonly string DEVICE_REBOOT = StringTable.Get(3576);
        public static readonly string APP_INIT = StringTable.Get(3601);
        public static readonly string DEVICE_INIT = StringTable.Get(3616);
        public static readonly string APP_TOKENMUX_TITLE = StringTable.Get(3637);
        public static readonly string APP_TOKENMUX_PROMPT = StringTable.Get(3670);
        public static readonly string APP_CONNECTED = StringTable.Get(3705);
        public static readonly string APP_DEVICE_NOT_CONNECTED = StringTable.Get(3730);
        public static readonly string APP_DEVICE_CONNECTED = StringTable.Get(3773);
        public static readonly string APP_CARDNUM_SHORT = StringTable.Get(3810);
        public static readonly string APP_CARDNUM_LONG = StringTable.Get(3841);
        public static readonly string APP_CARDNUM_INVALID = StringTable.Get(3870);
        public static readonly string APP_DEBIT_VERSION_ERROR = StringTable.Get(3905);
        /// <summary>
        /// Private fields hold the default texts stored under the public keys. Three pairs read the
        /// same StringTable entry (74/75, 87/88, 106/125), so each pair's two keys resolve to
        /// identical defaults.
        /// </summary>
        private static readonly string DEFAULT_PROMPT_IN_DEVICE = StringTable.Get(3946);
        private static readonly string DEFAULT_PROMPT_IN_APP = StringTable.Get(3946);
        private static readonly string EMV_IN_DEVICE = StringTable.Get(3981);
        private static readonly string EMV_NFC_IN_DEVICE = StringTable.Get(4030);
        private static readonly string CRED_SWIPE_IN_DEVICE = StringTable.Get(4087);
        private static readonly string CRED_SWIPE_IN_APP = StringTable.Get(4122);
        private static readonly string EMV_DEBIT_IN_DEVICE = StringTable.Get(4161);
        private static readonly string EMV_NFC_DEBIT_IN_DEVICE = StringTable.Get(4208);
        private static readonly string DEBIT_SWIPE_IN_DEVICE = StringTable.Get(4263);
        private static readonly string DEBIT_SWIPE_IN_APP = StringTable.Get(4296);
        private static readonly string AMOUNT_IN_APP = StringTable.Get(4333);
        private static readonly string EMV_PROMPT_IN_DEVICE = StringTable.Get(4400);
        private static readonly string EMV_IN_APP = StringTable.Get(4431);
        private static readonly string MAN_ENTRY_IN_DEVICE = StringTable.Get(4464);
        private static readonly string MAN_ENTRY_IN_APP = StringTable.Get(4464);
        private static readonly string PIN_IN_DEVICE = StringTable.Get(4499);
        private static readonly string PIN_IN_APP = StringTable.Get(4518);
        private static readonly string SIG_IN_DEVICE = StringTable.Get(4541);
        private static readonly string SIG_IN_APP = StringTable.Get(4560);
        private static readonly string GETTING_TOKEN_IN_APP = StringTable.Get(4595);
        private static readonly string ACCEPTED_IN_APP = StringTable.Get(4622);
        private static readonly string CANCELLED_IN_APP = StringTable.Get(4639);
        private static readonly string CANCELLING_IN_APP = StringTable.Get(4658);
        private static readonly string TOKEN_READY_IN_APP = StringTable.Get(4711);
        private static readonly string ERROR_IN_APP = StringTable.Get(4766);
        private static readonly string CS_ERROR_IN_APP = StringTable.Get(4811);
        private static readonly string NOT_FOUND_ERROR_IN_APP = StringTable.Get(4844);
        private static readonly string IS_FOUND_IN_APP = StringTable.Get(4919);
        private static readonly string CONNECTING_TO_IN_APP = StringTable.Get(5000);
        private static readonly string PORT_ERROR_IN_APP = StringTable.Get(5091);
        private static readonly string SOCKET_ERROR_IN_APP = StringTable.Get(5154);
        private static readonly string ERROR_IN_DEVICE = StringTable.Get(5235);
        private static readonly string TITLE_IN_APP = StringTable.Get(5312);
        private static readonly string READ_CARD_BUTTON = StringTable.Get(5353);
        private static readonly string CRED_SWIPE_BUTTON = StringTable.Get(5374);
        private static readonly string DEBIT_SWIPE_BUTTON = StringTable.Get(5399);
        private static readonly string EMV_BUTTON = StringTable.Get(5422);
        private static readonly string MAN_ENTRY_BUTTON = StringTable.Get(5441);
        private static readonly string EMV_AMOUNT_IN_APP = StringTable.Get(5468);
        private static readonly string CONFIRM_AMOUNT_IN_APP = StringTable.Get(5493);
        private static readonly string CONFIRM_AMOUNT_IN_DEVICE = StringTable.Get(5528);
        private static readonly string ERROR_DEVICE_NOT_FOUND = StringTable.Get(5563);
        private static readonly string SERVER_ERROR_IN_APP = StringTable.Get(5590);
        private static readonly string ERROR_DOWNLOADING_UPDATE = StringTable.Get(5661);
        private static readonly string DEVICE_ERROR_DOWNLOADING = StringTable.Get(5716);
        private static readonly string ERROR_APP_DISABLED = StringTable.Get(5781);
        private static readonly string ERROR_DEVICE_DISABLED = StringTable.Get(5830);
        private static readonly string RESTART_CALLING_APP = StringTable.Get(5879);
        private static readonly string RESTART_DEVICE = StringTable.Get(5918);
        private static readonly string INIT_IN_APP = StringTable.Get(5949);
        private static readonly string INITIALIZING_DEVICE = StringTable.Get(5994);
        private static readonly string TOKENMUX_TITLE = StringTable.Get(5312);
        private static readonly string TOKENMUX_PROMPT = StringTable.Get(6025);
        /// <summary>
        /// Defaults keyed by the public field texts. The map is static, so all instances share it,
        /// and its Count is the constructor's test for whether loading has already happened.
        /// </summary>
        private static NameValueCollection _locStringLocaleMap = new NameValueCollection();
        /// <summary>
        /// Overrides read from the resource file, keyed by resource name. Lookup consults these
        /// before the defaults, and they are also static and shared.
        /// </summary>
        private static NameValueCollection _smsLocaleStrings = new NameValueCollection();
        private static readonly string IS_CONNECTED = StringTable.Get(6096);
        private static readonly string DEVICE_NOT_CONNECTED = StringTable.Get(6139);
        private static readonly string CONNECTED_IN_APP = "";
        private static readonly string DS_ERROR_CARDNUM_SHORT = StringTable.Get(6188);
        private static readonly string DS_ERROR_CARDNUM_LONG = StringTable.Get(6231);
        private static readonly string DS_ERROR_CARDNUM_INVALID = StringTable.Get(6272);
        private static readonly string DS_ERROR_DEBIT_VERSION = StringTable.Get(6311);

        /// <summary>
        /// The resources argument is the base name of a .resources file. When it is null or empty,
        /// no overrides are loaded and only the defaults are used.
        /// </summary>
        public CCStrings(string resources)
        {
            // Loading happens only while the default map's count is at or below the
            // Constants.Get(356) threshold. Once the defaults have been added, a later instance
            // loads nothing, even if it passes a different resource name.
            if (_locStringLocaleMap.Count <= Constants.Get(356))
            {
                if (resources != null)
                {
                    if (!resources.Equals(""))
                    {
                        // Overrides are loaded before the defaults, but the order does not affect
                        // results because Lookup always checks the override map first.
                        this._LoadSmsResources(resources);
                    }
                }
                // The defaults are added even when the resource file is missing or fails to load,
                // so every public key still resolves.
                this._PopulateDefaultStringList();
            }
        }

        /// <summary>
        /// Copies every entry of the resource set for the current UI culture into
        /// _smsLocaleStrings. Any failure only writes the exception message to the console, and
        /// Lookup then falls back to defaults for keys that were not added.
        /// </summary>
        private void _LoadSmsResources(string resourcefile)
        {
            try
            {
                // The resource file is looked for in the application's base directory, not the
                // current working directory.
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // The file-based manager reads baseName[.culture].resources files from
                // baseDirectory. The two Constants flags are the createIfNotExists and tryParents
                // arguments of GetResourceSet, which decide whether a missing set is loaded and
                // whether parent cultures are tried.
                IDictionaryEnumerator enumerator = ResourceManager.CreateFileBasedResourceManager(resourcefile, baseDirectory, typeof(ResourceSet)).GetResourceSet(CultureInfo.CurrentUICulture, Constants.Get(336) != 0, Constants.Get(340) != 0).GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        // Each resource entry arrives as a DictionaryEntry holding an object key
                        // and an object value.
                        DictionaryEntry entry = (DictionaryEntry)enumerator.Current;
                        string key = entry.Key as string;
                        // A value that is not a string becomes null here. Lookup treats a null
                        // override as absent, so that key uses its default.
                        string value = entry.Value as string;
                        // NameValueCollection.Add appends rather than replaces. If a key repeated,
                        // Get would return the values joined by commas.
                        _smsLocaleStrings.Add(key, value);
                    }
                }
                finally
                {
                    // This is the cleanup a foreach would perform: the enumerator is disposed only
                    // if it implements IDisposable.
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is swallowed here, so the constructor still goes on to add the
                // defaults. Entries copied before the failure stay in the map.
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Adds one default per public key. Each run appends, so if this ran a second time, every
        /// Get on the default map would return two comma-joined copies of each text.
        /// </summary>
        private void _PopulateDefaultStringList()
        {
            _locStringLocaleMap.Add(CCStrings.DEVICE_DEFAULT_PROMPT, CCStrings.DEFAULT_PROMPT_IN_DEVICE);
            _locStringLocaleMap.Add(CCStrings.APP_DEFAULT_PROMPT, CCStrings.DEFAULT_PROMPT_IN_APP);
            _locStringLocaleMap.Add(CCStrings.DEVICE_SWIPE_CREDIT, CCStrings.CRED_SWIPE_IN_DEVICE);
            _locStringLocaleMap.Add(CCStrings.DEVICE_EMV_CREDIT, CCStrings.EMV_IN_DEVICE);
            _locStringLocaleMap.Add(CCStrings.DEVICE_EMV_NFC_CREDIT, CCStrings.EMV_NFC_IN_DEVICE);
            _locStringLocaleMap.Add(CCStrings.APP_SWIPE_CREDIT, CCStrings.CRED_SWIPE_IN_APP);
            _locStringLocaleMap.Add(CCStrings.DEVICE_SWIPE_DEBIT, CCStrings.DEBIT_SWIPE_IN_DEVICE);
            _locStringLocaleMap.Add(CCStrings.DEVICE_EMV_DEBIT, CCStrings.EMV_DEBIT_IN_DEVICE);
            _locStringLocaleMap.Add(CCStrings.DEVICE_EMV_NFC_DEBIT, CCStrings.EMV_NFC_DEBIT_IN_DEVICE);
            _locStringLocaleMap.Add(CCStrings.APP_SWIPE_DEBIT, CCStrings.DEBIT_SWIPE_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_CONFIRMATION, CCStrings.AMOUNT_IN_APP);
            _locStringLocaleMap.Add(CCStrings.DEVICE_EMV, CCStrings.EMV_PROMPT_IN_DEVICE);
            _locStringLocaleMap.Add(CCStrings.APP_EMV, CCStrings.EMV_IN_APP);
            _locStringLocaleMap.Add(CCStrings.DEVICE_MANUAL_ENTRY, CCStrings.MAN_ENTRY_IN_DEVICE);
            _locStringLocaleMap.Add(CCStrings.APP_MANUAL_ENTRY, CCStrings.MAN_ENTRY_IN_APP);
            _locStringLocaleMap.Add(CCStrings.DEVICE_PIN_ENTRY, CCStrings.PIN_IN_DEVICE);
            _locStringLocaleMap.Add(CCStrings.APP_PIN_ENTRY, CCStrings.PIN_IN_APP);
            _locStringLocaleMap.Add(CCStrings.DEVICE_SIGNATURE_ENTRY, CCStrings.SIG_IN_DEVICE);
            _locStringLocaleMap.Add(CCStrings.APP_SIGNATURE_ENTRY, CCStrings.SIG_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_GETTING_TOKEN, CCStrings.GETTING_TOKEN_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_ACCEPTED, CCStrings.ACCEPTED_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_CANCELLED, CCStrings.CANCELLED_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_CANCELLING, CCStrings.CANCELLING_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_TOKEN_READY, CCStrings.TOKEN_READY_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_ERROR, CCStrings.ERROR_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_CS_ERROR, CCStrings.CS_ERROR_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_DEVICE_NOT_FOUND_ERROR, CCStrings.NOT_FOUND_ERROR_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_DEVICE_FOUND, CCStrings.IS_FOUND_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_DEVICE_CONNECTING, CCStrings.CONNECTING_TO_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_PORT_ERROR, CCStrings.PORT_ERROR_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_SOCKET_ERROR, CCStrings.SOCKET_ERROR_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_DEVICE_ERROR, CCStrings.ERROR_IN_DEVICE);
            _locStringLocaleMap.Add(CCStrings.APP_TITLE, CCStrings.TITLE_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_BUTTON_READ_CARD, CCStrings.READ_CARD_BUTTON);
            _locStringLocaleMap.Add(CCStrings.APP_BUTTON_CREDIT, CCStrings.CRED_SWIPE_BUTTON);
            _locStringLocaleMap.Add(CCStrings.APP_BUTTON_DEBIT, CCStrings.DEBIT_SWIPE_BUTTON);
            _locStringLocaleMap.Add(CCStrings.APP_BUTTON_EMV, CCStrings.EMV_BUTTON);
            _locStringLocaleMap.Add(CCStrings.APP_BUTTON_MANUAL, CCStrings.MAN_ENTRY_BUTTON);
            _locStringLocaleMap.Add(CCStrings.APP_EMV_AMOUNT, CCStrings.EMV_AMOUNT_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_CONFIRM_AMOUNT, CCStrings.CONFIRM_AMOUNT_IN_APP);
            _locStringLocaleMap.Add(CCStrings.DEVICE_CONFIRM_AMOUNT, CCStrings.CONFIRM_AMOUNT_IN_DEVICE);
            _locStringLocaleMap.Add(CCStrings.DEVICE_NO_CONNECTION, CCStrings.ERROR_DEVICE_NOT_FOUND);
            _locStringLocaleMap.Add(CCStrings.APP_SERVER_NOT_FOUND_ERROR, CCStrings.SERVER_ERROR_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_DOWNLOADING_UPDATE, CCStrings.ERROR_DOWNLOADING_UPDATE);
            _locStringLocaleMap.Add(CCStrings.DEVICE_DOWNLOADING_UPDATE, CCStrings.DEVICE_ERROR_DOWNLOADING);
            _locStringLocaleMap.Add(CCStrings.APP_DISABLED, CCStrings.ERROR_APP_DISABLED);
            _locStringLocaleMap.Add(CCStrings.DEVICE_DISABLED, CCStrings.ERROR_DEVICE_DISABLED);
            _locStringLocaleMap.Add(CCStrings.APP_REBOOT, CCStrings.RESTART_CALLING_APP);
            _locStringLocaleMap.Add(CCStrings.DEVICE_REBOOT, CCStrings.RESTART_DEVICE);
            _locStringLocaleMap.Add(CCStrings.APP_INIT, CCStrings.INIT_IN_APP);
            _locStringLocaleMap.Add(CCStrings.DEVICE_INIT, CCStrings.INITIALIZING_DEVICE);
            // The prompt is added before the title. Insertion order does not matter to Lookup,
            // which finds entries by key.
            _locStringLocaleMap.Add(CCStrings.APP_TOKENMUX_PROMPT, CCStrings.TOKENMUX_PROMPT);
            _locStringLocaleMap.Add(CCStrings.APP_TOKENMUX_TITLE, CCStrings.TOKENMUX_TITLE);
            _locStringLocaleMap.Add(CCStrings.APP_DEVICE_CONNECTED, CCStrings.IS_CONNECTED);
            _locStringLocaleMap.Add(CCStrings.APP_DEVICE_NOT_CONNECTED, CCStrings.DEVICE_NOT_CONNECTED);
            // This default is a literal rather than a StringTable entry. Whether Lookup returns it
            // or throws depends on the Constants.Get(348) minimum length.
            _locStringLocaleMap.Add(CCStrings.APP_CONNECTED, CCStrings.CONNECTED_IN_APP);
            _locStringLocaleMap.Add(CCStrings.APP_CARDNUM_SHORT, CCStrings.DS_ERROR_CARDNUM_SHORT);
            _locStringLocaleMap.Add(CCStrings.APP_CARDNUM_LONG, CCStrings.DS_ERROR_CARDNUM_LONG);
            _locStringLocaleMap.Add(CCStrings.APP_CARDNUM_INVALID, CCStrings.DS_ERROR_CARDNUM_INVALID);
            _locStringLocaleMap.Add(CCStrings.APP_DEBIT_VERSION_ERROR, CCStrings.DS_ERROR_DEBIT_VERSION);
        }

        /// <summary>
        /// Resolves a key to display text in four steps: override, else default, reject if still
        /// unusable, then replace and truncate. The default NameValueCollection constructor
        /// compares keys case-insensitively, so a key differing from a field only in letter case
        /// still matches.
        /// </summary>
        public string Lookup(string key)
        {
            // Get returns null when the key has no override. That includes every call when no
            // resource file was loaded.
            string text = _smsLocaleStrings.Get(key);
            // An override counts only if it is non-null and at least Constants.Get(344) characters
            // long. A shorter override drops through to the default instead of being shown.
            if (text == null || text.Length < Constants.Get(344))
            {
                // If the key is also absent from the defaults, text becomes null and the next
                // check rejects it.
                text = _locStringLocaleMap.Get(key);
            }
            // A key with neither a usable override nor a default is an error for the caller. It is
            // not returned as null; an empty default is returned as it is.
            if (text == null || text.Length < Constants.Get(348))
            {
                // The message is a StringTable prefix followed by the key that failed, so the
                // caller can see which lookup went wrong.
                throw new ArgumentException(StringTable.Get(2071) + key);
            }
            // Every occurrence of one StringTable sequence is replaced with another, and this
            // happens before truncation. The length limit therefore applies to the text after
            // replacement, which may be shorter or longer than the raw resource.
            text = text.Replace(StringTable.Get(2112), StringTable.Get(2117));
            // Texts at or under the limit are returned whole. Only longer ones are cut.
            if (text.Length > CCStrings._smsDisplayMax)
            {
                // Substring(start, _smsDisplayMax) needs start + _smsDisplayMax ≤ text.Length, or
                // it throws ArgumentOutOfRangeException. For example, with a limit of 40, a
                // 45-character text keeps 40 characters beginning at the Constants.Get(352)
                // offset, which must therefore be 5 or less.
                text = text.Substring(Constants.Get(352), CCStrings._smsDisplayMax);
            }
            // The returned text always passed the minimum-length checks above and is never longer
            // than _smsDisplayMax.
            return text;
        }
    }
}
