using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xsa.SystemConfig;

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// License information for an individual service-enabled license entitlement.
    /// </summary>
    internal sealed class ServiceEnabledLicenseInfo : LicenseInfoBase
    {
        #region Constants

        // A value indicating an uncounted license
        public const int UncountedValue = 0;

        // The pseudo client name used when a process checks for a license.
        public const string LocalClient = "<local>";

        // The pseudo client name used to indicate "all clients" in some situations (i.e. check for any license if we've found at least one checked out locally).
        public const string AnyClient = "*";

        /// <summary>
        /// The modifiers string is a list of tag=value pairs separated by "/", for example
        /// "CNT=5/XYZ=1". Only the CNT tag is read; other tags are ignored.
        /// </summary>
        private const string ModifierPairSeparator = "/";
        private const string ModifierTagValueSeparator = "=";
        private const string ModifierCountTag = "CNT";

        private const char FieldSeparator = '|';
       
        #endregion

        #region Instance variables

        private DateTime m_lastValidation;
        private DateTime m_expiration;
        private TimeSpan m_remainingTime;

        #endregion

        #region Static variables

        // Local decryption key values
        private static int m_extKeyMask = 0;

        private static object m_desLock = new object();
        /// <summary>
        /// Static initializers run in textual order, so this mask must stay declared above m_keyIF
        /// and m_keyBR, which are mangled with it. A new random mask is drawn for each process and
        /// never written anywhere.
        /// </summary>
        private static int m_keyMask = KeyMangler.GenericRandomSequence.Next();
        /// <summary>
        /// ExtKeyMask, KeyHI and KeyBF must all be set before the first CheckForDES call. That call
        /// happens on the first constructor, encrypt or decrypt. The provider is built once and
        /// cached, so values set after that have no effect.
        /// </summary>
        private static int[] m_keyHI = null;	// This piece is set via KeyHI = value
        private static int[] m_keyIF = KeyMangler.MangleIntegers(MangledKeyConstants.Key1_IF, m_keyMask);
        private static byte[] m_keyBR = KeyMangler.MangleBytes(MangledKeyConstants.Key1_BR, m_keyMask);
        private static byte[] m_keyBF = null;	// This piece is set via KeyBF = value
        private static DESCryptoServiceProvider m_des = null;

        private static char[] ModifierPairSeparators = ModifierPairSeparator.ToCharArray();
        private static readonly char[] ModifierTagValueSeparators = ModifierTagValueSeparator.ToCharArray();

        private static readonly char[] FieldSeparators = new char[] { FieldSeparator };
        /// <summary>
        /// Stored bytes are written as decimal numbers, which never contain these letters. Any one
        /// of the six therefore marks a byte boundary, and the writer can pick among them at
        /// random.
        /// </summary>
        private static readonly char[] EncryptedByteSeparators = new char[] { 'A', 'B', 'C', 'D', 'E', 'F' };
        /// <summary>
        /// Stored dates are whole minutes counted from this date in an int. An int covers about
        /// 4,083 years of minutes on either side, and dates before the baseline store as negative
        /// numbers.
        /// </summary>
        private static readonly DateTime BaselineDate = new DateTime(2010, 01, 01);

        // The expiration period to use when none is provided.
        public static readonly TimeSpan DefaultExpirationPeriod = new TimeSpan(48, 00, 00);

        #endregion

        #region Static properties

        /// <summary>
        /// Sets the mask used to demangled the first encryption key component.
        /// </summary>
        internal static int ExtKeyMask { set { m_extKeyMask = value; } }

        /// <summary>
        /// Sets the mangled encryption key first component.
        /// </summary>
        internal static int[] KeyHI { set { m_keyHI = value; } }

        /// <summary>
        /// Sets the mangled encryption key fifth component.
        /// </summary>
        internal static byte[] KeyBF { set { m_keyBF = value; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a service-enabled license information instance.
        /// Assumes a 48 hour expiration period.
        /// </summary>
        /// <param name="feature">
        /// A string containing the name of the feature, limited to a maximum of 18 characters.
        /// </param>
        public ServiceEnabledLicenseInfo(string feature)
            : this(feature, "1.000", DateTime.Now.Add(DefaultExpirationPeriod), null)
        { 
        }

        /// <summary>
        /// Creates a service-enabled license information instance.
        /// Assumes a 48 hour expiration period.
        /// </summary>
        /// <param name="physicalLicenseKey">
        /// A physical License Key to copy the values from.
        /// </param>
        public ServiceEnabledLicenseInfo(PhysicalLicenseKey physicalLicenseKey, string modifiers = null)
            : this(physicalLicenseKey.Feature, physicalLicenseKey.VersionText, DateTime.Now.Add(DefaultExpirationPeriod), modifiers)
        {
        }

        /// <summary>
        /// Creates a service-enabled license information instance.
        /// </summary>
        /// <param name="feature">
        /// A string containing the name of the feature, limited to a maximum of 18 characters.
        /// </param>
        /// <param name="version">
        /// A string containing the version, range between 0 and 999 and optionally a
        /// revision, range between 0 and 999 if version is 100 or greater, limited to a
        /// maximum of 5 characters.
        /// </param>
        /// <param name="modifiers">
        /// A string containing the modifiers, set to null if there are none.
        /// </param>
        public ServiceEnabledLicenseInfo(string feature, string version, string modifiers = null)
            : this(feature, version, DateTime.Now.Add(DefaultExpirationPeriod), modifiers)
        {
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this is the construction time.
        /// ParseRegistryFormat overwrites it with the stored start date.
        /// </summary>
        private DateTime m_startDate = DateTime.Now;

        /// <summary>
        /// Holds the names of the clients that currently have a checkout. A set cannot hold a name
        /// twice, and sorting gives CheckoutSummary a stable order. Always access it under
        /// _checkoutState.
        /// </summary>
        private SortedSet<string> _checkedOutToPidList = new SortedSet<string>();
        private object _checkoutState = new object();

        /// <summary>
        /// Creates a service-enabled license information instance.
        /// </summary>
        /// <param name="feature">
        /// A string containing the name of the feature, limited to a maximum of 18 characters.
        /// </param>
        /// <param name="version">
        /// A string containing the version, range between 0 and 999 and optionally a
        /// revision, range between 0 and 999 if version is 100 or greater, limited to a
        /// maximum of 5 characters.
        /// </param>
        /// <param name="expiration">
        /// The license's absolute expiration date.
        /// </param>
        /// <param name="modifiers">
        /// A string containing the modifiers, set to null if there are none.
        /// </param>
        public ServiceEnabledLicenseInfo(string feature, string version, DateTime expiration, string modifiers)
            : base(new PhysicalLicenseKey(feature, version), LicenseSourceEnum.Service)
        {
            // Called here so the shared DES provider exists before any instance can encrypt or
            // decrypt.
            CheckForDES();

            m_expiration = expiration;
            m_lastValidation = DateTime.Now;
            // This value is not clamped. An expiration already in the past gives a negative
            // remaining time, unlike the ExpirationDate setter.
            m_remainingTime = expiration - m_lastValidation;

            ParseModifiers(modifiers);
        }

        private void ParseModifiers(string modifiers)
        {
            // Resetting to uncounted first means a missing, unparsable or negative CNT leaves the
            // license uncounted. If several CNT pairs appear, the last valid one wins.
            Count = 0;

            if (String.IsNullOrEmpty(modifiers))
                return;

            var splitModifiers = modifiers.Split(ModifierPairSeparators, StringSplitOptions.RemoveEmptyEntries);
            foreach (var modifier in splitModifiers)
            {
                if (modifier.Contains(ModifierTagValueSeparator))
                {
                    // Empty entries are dropped, so "CNT=" gives one part and is ignored.
                    // "CNT=5=", as written by ToRegistryFormat, still gives exactly "CNT" and "5".
                    var split = modifier.Split(ModifierTagValueSeparators, StringSplitOptions.RemoveEmptyEntries);
                    if (split.Length == 2 && split[0].Equals(ModifierCountTag, StringComparison.InvariantCultureIgnoreCase))
                    {
                        var count = 0;

                        if (Int32.TryParse(split[1], out count))
                        {
                            if (count < 0) count = 0;
                            Count = count;
                        }
                    }
                }
            }
        }

        #endregion

        #region Implementation details

        /// <summary>
        /// Creates a DES crypto service provider, unless it has already been
        /// created. This is used to encode and decode license entries.
        /// </summary>
        private static void CheckForDES()
        {
            lock (m_desLock)
            {
                if (m_des == null)
                {
                    // Assemble the key
                    List<object> pieces = new List<object>();
                    // DemangleKey expects the pieces in this order. The two externally supplied
                    // pieces use m_extKeyMask and the built-in ones use m_keyMask; swapping an
                    // order or a mask produces a different key.
                    pieces.Add(KeyMangler.MangleIntegers(m_keyHI, m_extKeyMask));
                    pieces.Add(KeyMangler.MangleIntegers(m_keyIF, m_keyMask));
                    pieces.Add(KeyMangler.MangleBytes(m_keyBR, m_keyMask));
                    pieces.Add(KeyMangler.MangleBytes(m_keyBF, m_extKeyMask));
                    pieces.Add(MangledKeyConstants.Key1_IR);

                    byte[] tmp = KeyDemangler.DemangleKey(pieces);

                    // Create the crypto service provider
                    m_des = new DESCryptoServiceProvider();

                    // Derive the IV and key arrays from the assembled one
                    byte[] iv = new byte[m_des.KeySize / 8];
                    // DES uses 64-bit keys, so 8 bytes. A shorter assembled key is padded with the
                    // index values; for example, a 5-byte key gets 5, 6 and 7 in positions 5 to 7.
                    for (int i = 0; i < iv.Length; i++)
                    {
                        if (i < tmp.Length)
                        {
                            iv[i] = tmp[i];
                        }
                        else
                        {
                            iv[i] = (byte)i;
                        }
                    }
                    // Key and IV are the same 8 bytes. Changing either one makes every entry
                    // already stored in the registry undecryptable.
                    m_des.Key = iv; // Set directly.
                    m_des.IV = iv; // Set directly.
                }
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Returns true if the license isn't expired.
        /// </summary>
        public bool IsValid
        {
            // This is a plain clock comparison. Clock roll-back and used-up remaining time are
            // only taken into account by CheckForJustExpired.
            get { return m_expiration > DateTime.Now; }
        }

        /// <summary>
        /// Gets or sets the expiration date of the license.
        /// </summary>
        public DateTime ExpirationDate
        {
            get { return m_expiration; }
            set
            {
                m_expiration = value;
                m_lastValidation = DateTime.Now;
                m_remainingTime = m_expiration - m_lastValidation;
                // Clamp to exactly zero, because CheckForJustExpired treats a TotalHours of
                // exactly 0 as "expiry already handled".
                if (m_remainingTime.TotalHours < 0)
                {
                    m_remainingTime = new TimeSpan(00, 00, 00);
                }

                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine(String.Format("{0} - expiration date set to {1} {2}, remaining time: {3}", Key, m_expiration.ToShortDateString(), m_expiration.ToShortTimeString(), m_remainingTime), LicenseHandler.DebugSwitch.DisplayName);
                }
            }
        }

        public DateTime StartDate 
        {
            get { return m_startDate; }
        }

        public int Count { get; private set; }

        /// <summary>
        /// An uncounted license reports int.MaxValue, so checkout never runs out. A counted license
        /// can report a negative value if Update lowers Count below the number of clients holding
        /// it.
        /// </summary>
        public int RemainingCount
        {
            get {
                if (Count == UncountedValue)
                    return int.MaxValue;
                else
                    return Count - _checkedOutToPidList.Count;
            }
        }      

        public string CheckoutSummary
        {
            get
            {
                // Uncounted licenses have no checkout summary.
                if (Count == UncountedValue)
                    return String.Empty;

                var retString = String.Format("Count={0}, Remaining={1}", Count, RemainingCount);

                if (_checkedOutToPidList.Count > 0)
                    retString += String.Format(", C/O List={0}",
                        String.Join("|", _checkedOutToPidList));

                return retString;
            }
        }

        /// <summary>
        /// Updates expiration and remaining time if the license is no longer valid.
        /// Returns true if the license has just expired.
        /// </summary>
        /// <returns>
        /// True if the license has just expired.
        /// </returns>
        public bool CheckForJustExpired()
        {
            // m_lastValidation is advanced on every call, so each call bills only the time since
            // the previous call. The method returns true only on the call that first observes
            // expiry.
            DateTime currentTime = DateTime.Now;
            DateTime lastValidatedTime = m_lastValidation;
            m_lastValidation = currentTime;
            // The license was already expired at the previous check. A remaining time of zero
            // means expiry was already reported, so return false. Otherwise zero the remaining
            // time and report it once.
            if (m_expiration < lastValidatedTime)
            {
                // this license appears to have been expired for some time already
                if (m_remainingTime.TotalHours == 0)
                {
                    return false;
                }
                else
                {
                    if (LicenseHandler.DebugSwitch.TraceInfo)
                    {
                        Trace.WriteLine(String.Format("{0}: expiration noted {1} {2}, remaining time: {3}", Key, m_expiration.ToShortDateString(), m_expiration.ToShortTimeString(), m_remainingTime), LicenseHandler.DebugSwitch.DisplayName);
                    }
                    m_remainingTime = new TimeSpan(00, 00, 00);
                    return true;
                }
            }
            else if (m_remainingTime.TotalHours == 0 && m_expiration > currentTime)
            {
                if (LicenseHandler.DebugSwitch.TraceInfo)
                {
                    Trace.WriteLine(String.Format("{0}: remaining time ran out, expiration {1} {2}, remaining time: {3}", Key, m_expiration.ToShortDateString(), m_expiration.ToShortTimeString(), m_remainingTime), LicenseHandler.DebugSwitch.DisplayName);
                }
                m_expiration = currentTime;
                return true;
            }
            else if (lastValidatedTime > currentTime)
            {
                // Clock rolled back since last validation. Use last validated time instead of clock.
                TimeSpan deltaBetweenLastValidationAndClock = lastValidatedTime - currentTime;
                m_remainingTime -= deltaBetweenLastValidationAndClock;
                if (m_remainingTime.TotalHours < 0)
                {
                    m_remainingTime = new TimeSpan(00, 00, 00);
                }

                m_expiration = m_lastValidation.Add(m_remainingTime);

                if (LicenseHandler.DebugSwitch.TraceWarning)
                {
                    Trace.WriteLine(String.Format("{0}: clock roll-back detected, new expiration {1} {2}, remaining time: {3}", Key, m_expiration.ToShortDateString(), m_expiration.ToShortTimeString(), m_remainingTime), LicenseHandler.DebugSwitch.DisplayName);
                }

                return m_expiration < currentTime;
            }
            else if (m_expiration < currentTime)
            {
                // Expiration occurs while SA is running, no need to revalidate license file.
                if (m_remainingTime.TotalHours > 0)
                {
                    m_remainingTime = new TimeSpan(00, 00, 00);
                }
                if (LicenseHandler.DebugSwitch.TraceInfo)
                {
                    Trace.WriteLine(String.Format("{0}: expiration noted {1} {2}, remaining time: {3}", Key, m_expiration.ToShortDateString(), m_expiration.ToShortTimeString(), m_remainingTime), LicenseHandler.DebugSwitch.DisplayName);
                }
                return true;
            }
            else
            {
                // All's fine and dandy. Bill for time.
                TimeSpan deltaBetweenLastValidationAndClock = currentTime - lastValidatedTime;
                m_remainingTime -= deltaBetweenLastValidationAndClock;
                if (m_remainingTime.TotalHours < 0)
                {
                    m_remainingTime = new TimeSpan(00, 00, 00);
                    if (LicenseHandler.DebugSwitch.TraceInfo)
                    {
                        Trace.WriteLine(String.Format("{0}: remaining time ran out, expiration {1} {2}, remaining time: {3}", Key, m_expiration.ToShortDateString(), m_expiration.ToShortTimeString(), m_remainingTime), LicenseHandler.DebugSwitch.DisplayName);
                    }
                    m_expiration = currentTime;
                    return true;
                }
                else
                {
                    if (LicenseHandler.DebugSwitch.TraceVerbose)
                    {
                        Trace.WriteLine(String.Format("{0}: adjusting remaining time, expiration {1} {2}, remaining time: {3}", Key, m_expiration.ToShortDateString(), m_expiration.ToShortTimeString(), m_remainingTime), LicenseHandler.DebugSwitch.DisplayName);
                    }
                    return false;
                }
            }

        }

        /// <summary>
        /// Gets a string suitable for storage in the registry
        /// as a Value (not a ValueName).
        /// </summary>
        /// <remarks>
        /// <para>
        /// For security, the string is encrypted. When a license is retrieved from the
        /// registry the string should be preprocessed by the
        /// ParseRegistryFormat method.
        /// </para>
        /// </remarks>
        internal string ToRegistryFormat()
        {
            // Field order is feature|version|start|expiration|remaining|lastValidation, with an
            // optional |CNT=n= field. ParseRegistryFormat reads the fields by position, so both
            // must keep this order. Feature and version must not contain "|".
            StringBuilder license = new StringBuilder();

            license.Append(Feature); license.Append(FieldSeparator);
            license.Append(Version); license.Append(FieldSeparator);
            // All times are rounded to whole minutes, so values read back can differ from the live
            // ones by up to 30 seconds.
            license.Append(DateTimeToRegFormat(m_startDate)); license.Append(FieldSeparator);
            license.Append(DateTimeToRegFormat(m_expiration)); license.Append(FieldSeparator);
            license.Append(TimeSpanToRegFormat(m_remainingTime)); license.Append(FieldSeparator);
            license.Append(DateTimeToRegFormat(m_lastValidation));

            // Uncounted licenses leave out the seventh field, which reads back as no modifiers and
            // therefore uncounted.
            if (Count != UncountedValue)
            {
                license.Append(FieldSeparator);
                license.Append(ModifierCountTag); license.Append(ModifierTagValueSeparator);
                license.Append(Count); license.Append(ModifierTagValueSeparator);
            }

            return GetEncryptedData(license.ToString());
        }

        /// <summary>
        /// Parses the string that was read from the registry,
        /// and returns the corresponding ServiceEnabledLicenseInfo.
        /// </summary>
        /// <param name="regFormattedEntry">
        /// A registry-formatted string.
        /// </param>
        /// <returns>
        /// A new instance or null on failure.
        /// </returns>
        internal static ServiceEnabledLicenseInfo ParseRegistryFormat(string regFormattedEntry)
        {
            string feature = null;
            string version = null;
            DateTime startDate = DateTime.Now;
            DateTime expiration = startDate;
            TimeSpan remainingTime = new TimeSpan(00, 00, 00);
            DateTime lastValidation = startDate;
            string modifiers = null;
            // Missing trailing fields keep their defaults: now for the dates and zero for the
            // remaining time.
            string[] parts = GetDecryptedData(regFormattedEntry).Split(FieldSeparators);

            if (parts.Length >= 1) { feature = parts[0]; }
            if (parts.Length >= 2) { version = parts[1]; }
            if (parts.Length >= 3) { startDate = ParseDateTimeFromRegFormat(parts[2], startDate); }
            if (parts.Length >= 4) { expiration = ParseDateTimeFromRegFormat(parts[3], expiration); }
            if (parts.Length >= 5) { remainingTime = ParseTimeSpanFromRegFormat(parts[4], remainingTime); }
            if (parts.Length >= 6) { lastValidation = ParseDateTimeFromRegFormat(parts[5], lastValidation); }
            if (parts.Length >= 7) { modifiers = parts[6]; }

            // Empty input decrypts to an empty string, which splits into a single empty feature,
            // so null is returned.
            if (String.IsNullOrWhiteSpace(feature) || String.IsNullOrWhiteSpace(version)) { return null; }

            // This constructor will parse the modifiers (if we have any) and set the
            // expiration. The remaining stored values are restored below.
            ServiceEnabledLicenseInfo license = new ServiceEnabledLicenseInfo(feature, version, expiration, modifiers);
            license.m_startDate = startDate;
            license.m_remainingTime = remainingTime;
            license.m_lastValidation = lastValidation;

            return license;
        }

        /// <summary>
        /// Converts a DateTime to a string we can store as a registry value.
        /// This rounds to the nearest minute.
        /// </summary>
        /// <param name="dateTime">
        /// The DateTime to be converted.
        /// </param>
        /// <returns>
        /// A registry-formatted string.
        /// </returns>
        private static string DateTimeToRegFormat(DateTime dateTime)
        {
            // Example: 2010-01-01 01:30:40 is 90.67 minutes, which is stored as "91". Math.Round
            // rounds exact halves to the even neighbour.
            double minutes = (dateTime - BaselineDate).TotalMinutes;
            int rounded = (int)Math.Round(minutes);
            return rounded.ToString();
        }

        /// <summary>
        /// Converts a TimeSpan to a string we can store as a registry value.
        /// This rounds to the nearest minute.
        /// </summary>
        /// <param name="timespan">
        /// The TimeSpan to be converted.
        /// </param>
        /// <returns>
        /// A registry-formatted string.
        /// </returns>
        private static string TimeSpanToRegFormat(TimeSpan timespan)
        {
            // Example: 48 hours is stored as "2880".
            return ((int)Math.Round(timespan.TotalMinutes)).ToString();
        }

        /// <summary>
        /// Converts a registry-formatted string to a TimeSpan.
        /// </summary>
        /// <param name="regFormattedTimespan">
        /// A string representing a timespan, presumably retrieved from
        /// the registry.
        /// </param>
        /// <param name="defaultValue">
        /// The value to use if the string cannot be parsed.
        /// </param>
        /// <returns>
        /// A new TimeSpan instance or the default value on failure.
        /// </returns>
        private static TimeSpan ParseTimeSpanFromRegFormat(string regFormattedTimespan, TimeSpan defaultValue)
        {
            int tsSpanMinutes = 0;
            TimeSpan timespan;
            if (Int32.TryParse(regFormattedTimespan, out tsSpanMinutes))
            {
                // Minutes above 59 are carried into hours, so 2880 gives 48 hours. Negative values
                // are accepted as they are.
                timespan = new TimeSpan(00, tsSpanMinutes, 00);
            }
            else
            {
                timespan = defaultValue;
            }
            return timespan;
        }

        /// <summary>
        /// Converts a registry-formatted string to a DateTime.
        /// </summary>
        /// <param name="regFormattedDate">
        /// A string representing a date, presumably retrieved from
        /// the registry.
        /// </param>
        /// <param name="defaultValue">
        /// The value to use if the string cannot be parsed.
        /// </param>
        /// <returns>
        /// A new DateTime instance or the default value on failure.
        /// </returns>
        private static DateTime ParseDateTimeFromRegFormat(string regFormattedDate, DateTime defaultValue)
        {
            int dateTimeMinutes = 0;
            DateTime dateTime;
            if (Int32.TryParse(regFormattedDate, out dateTimeMinutes))
            {
                // An unparsable field falls back to the default instead of rejecting the whole
                // entry.
                dateTime = BaselineDate.AddMinutes(dateTimeMinutes);
            }
            else
            {
                dateTime = defaultValue;
            }
            return dateTime;
        }

        /// <summary>
        /// Encrypts the specified string so it can be used as a registry
        /// key name or value name.
        /// </summary>
        /// <param name="str">
        /// The string to be encrypted.
        /// </param>
        /// <returns>
        /// An encrypted string.
        /// </returns>
        private static string GetEncryptedData(string str)
        {
            CheckForDES();
            ICryptoTransform encryptor = m_des.CreateEncryptor();
            // UTF-16 here must match the decoding in GetDecryptedData.
            byte[] stringBytes = Encoding.Unicode.GetBytes(str);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
            cs.Write(stringBytes, 0, stringBytes.Length);
            // Closing the CryptoStream writes the final padded block, so ToArray must come after
            // Close. The output length is a multiple of 8 bytes.
            cs.Close();
            byte[] encryptedBytes = ms.ToArray();
            ms.Close();
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < encryptedBytes.Length; i++)
            {
                if (i != 0)
                {
                    // Separators go only between bytes, never at the start or end, so splitting
                    // gives exactly one part per byte.
                    builder.Append(GetRandomEncryptedByteSeparater());
                }
                builder.Append(encryptedBytes[i]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Decrypts the specified string which was naively converted to
        /// a string of decimal bytes separated by something other than a space.
        /// We do this because otherwise the string cannot be represented as
        /// a valid registry key name or value name.
        /// </summary>
        /// <param name="dat">
        /// An encrypted string.
        /// </param>
        /// <returns>
        /// A decrypted string.
        /// </returns>
        private static string GetDecryptedData(string dat)
        {
            if (String.IsNullOrWhiteSpace(dat))
            {
                return String.Empty;
            }
            string[] bytes = dat.Split(EncryptedByteSeparators);
            if (bytes.Length == 0)
            {
                return String.Empty;
            }
            byte[] encryptedBytes = new byte[bytes.Length];
            for (int i = 0; i < encryptedBytes.Length; i++)
            {
                // An empty or unparsable part becomes 0 instead of stopping the decode.
                Byte.TryParse(bytes[i], out encryptedBytes[i]);
            }
            CheckForDES();
            ICryptoTransform decryptor = m_des.CreateDecryptor();
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write);
            cs.Write(encryptedBytes, 0, encryptedBytes.Length);
            cs.Close();
            byte[] decryptedBytes = ms.ToArray();
            ms.Close();
            string s;
            try
            {
                s = Encoding.Unicode.GetString(decryptedBytes);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("ServiceEnabledLicense: Could not convert byte[] to valid string. {0}: {1}", ex.GetType().Name, ex.Message));
                Trace.WriteLine(ex.StackTrace);
                // An empty result makes ParseRegistryFormat return null.
                s = String.Empty;
            }
            return s;
        }

        /// <summary>
        /// Randomly gets a byte separator char from the pool we could theoretically be passed by a value dictated by the registry
        /// </summary>
        /// <returns>One of the following characters: A, B, C, D, E, F</returns>
        private static char GetRandomEncryptedByteSeparater()
        {
            int next = KeyMangler.GenericRandomSequence.Next();
            // The letter chosen carries no meaning; any of the six decodes the same.
            int i = next % EncryptedByteSeparators.Length;
            return EncryptedByteSeparators[i];
        }

        /// <summary>
        /// Gets a human-readable string.
        /// </summary>
        /// <returns>
        /// The string.
        /// </returns>
        public override string ToString()
        {
            // DateTime.MaxValue is shown as "none".
            String expirationDateString = m_expiration < DateTime.MaxValue ? m_expiration.ToShortDateString() + " " + m_expiration.ToShortTimeString() : "none";
            String modifierString = String.Empty;

            if (Count != UncountedValue)
            {
                modifierString = ", " + CheckoutSummary;
            }

            return String.Format("{0}, expiration: {1}{2}", Key.ToString(), expirationDateString, modifierString);
        }

        /// <summary>
        /// Updates this license with values from another.  This will succeed
        /// only if the two licenses are the same license but this license has
        /// an earlier expiration and/or count value.
        /// </summary>
        /// <param name="other">
        /// The license to update this one with.
        /// </param>
        /// <returns>
        /// The action taken.
        /// </returns>
        internal ServiceEnabledLicenseCache.LicenseActionResult Update(ServiceEnabledLicenseInfo other)
        {
            // Only a license with the same key is merged. The expiration only ever moves later,
            // while Count is replaced in either direction, including to uncounted.
            if (Key.CompareTo(other.Key) != 0)
            {
                return ServiceEnabledLicenseCache.LicenseActionResult.NoChange;
            }

            ServiceEnabledLicenseCache.LicenseActionResult actionResult = ServiceEnabledLicenseCache.LicenseActionResult.NoChange;

            // Update the expiration (if it changed)
            if (other.ExpirationDate > ExpirationDate)
            {
                // Captured before the setter overwrites it, so the trace can report the increase.
                // The setter also resets last validation and recomputes the remaining time from
                // the new expiration.
                var prevExpiration = ExpirationDate;
                ExpirationDate = other.ExpirationDate;
                actionResult = ServiceEnabledLicenseCache.LicenseActionResult.Success;
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine(String.Format("ServiceEnabledLicenses.Update({0}) existing license, increasing expiration by {1} hours", Key, (other.ExpirationDate - prevExpiration).TotalHours.ToString("0.0")), LicenseHandler.DebugSwitch.DisplayName);
                }
            }

            // Update the Count (if it changed)
            if (other.Count != Count)
            {
                // Captured before Count is overwritten, for the trace below.
                var countAsString = Count == UncountedValue ? "uncounted" : Count.ToString();
                var otherCountAsString = other.Count == UncountedValue ? "uncounted" : other.Count.ToString();

                Count = other.Count;
                actionResult = ServiceEnabledLicenseCache.LicenseActionResult.Success;

                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine(String.Format("ServiceEnabledLicenses.Update({0}) existing license, changing Count from {1} to {2}", Key.ToString(), countAsString, otherCountAsString), LicenseHandler.DebugSwitch.DisplayName);
                }
            }

            return actionResult;
        }

        /// <summary>
        /// A blank client means "&lt;local&gt;", and names are trimmed, so " 12 " and "12" are the
        /// same client. "*" can never be checked out. A client that already holds the license gets
        /// true without using another slot.
        /// </summary>
        internal bool CheckOutToClient(string client)
        {
            if (String.IsNullOrWhiteSpace(client))
                client = LocalClient;

            client = client.Trim();

            if (client == AnyClient)
                return false;

            lock (_checkoutState)
            {
                // We already have an entry for this client.  This could be because
                // we checked it out previously or because one of the services checked
                // it out for us.  IOW, coming into here may be cause because we
                // are sharing a checked-out license with another client or because
                // we are processing the "death" of a checked-out license.

                if (_checkedOutToPidList.Contains(client))
                    return true;

                // Here UncountedValue acts as zero: a counted license with no free slots is
                // refused. An uncounted license always has int.MaxValue free slots.
                if (RemainingCount <= UncountedValue)
                    return false;

                _checkedOutToPidList.Add(client);                
            }

            return true;
        }

        /// <summary>
        /// Returns false when the client holds no checkout, and the set is left unchanged.
        /// </summary>
        internal bool CheckInForClient(string client)
        {
            if (String.IsNullOrWhiteSpace(client))
                client = LocalClient;

            client = client.Trim();

            lock (_checkoutState)
            {
                // We do not have this client in our list. This could happen
                // due to a quirk in the local vs service checkin/out interface
                // but it can also happen (AND IS NORMAL) for the death of a
                // checked-out license.

                if (!_checkedOutToPidList.Contains(client))
                    return false;

                _checkedOutToPidList.Remove(client);

                return true;
            }
        }

        internal bool IsCheckedOutToClient(string client)
        {
            if (String.IsNullOrWhiteSpace(client))
                client = LocalClient;

            client = client.Trim();

            lock (_checkoutState)
            {
                // "*" asks whether any client at all holds a checkout.
                if (client == AnyClient)
                    return _checkedOutToPidList.Count > 0;

                return _checkedOutToPidList.Contains(client);
            }
        }

        internal PhysLicCheckoutState GetCheckoutState()
        {
            // Uncounted licenses report noCheckout whatever the set holds. Only a checkout by
            // "<local>" counts as checkedOut.
            if (Count == UncountedValue)
                return PhysLicCheckoutState.noCheckout;

            lock (_checkoutState)
            {
                if (_checkedOutToPidList.Contains(LocalClient))
                    return PhysLicCheckoutState.checkedOut;
            }

            return PhysLicCheckoutState.notCheckedOut;
        }

        #endregion

    }
}
