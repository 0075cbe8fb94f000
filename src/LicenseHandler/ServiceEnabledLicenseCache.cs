/*
 * Keeps an in-memory table of service-enabled licenses keyed by feature and version. A caller
 * fetches a challenge code and answers with an authorization code, an HMAC-SHA1 over model, serial
 * and challenge; AddLicense and RemoveLicense accept the change only if that answer matches within
 * twelve hours. One lock object guards the table, which is saved to a registry value as a
 * semicolon-joined string and restored by RecallFromRegistry. A one-minute timer drops
 * just-expired entries, resets the coordinator's matching physical license objects and notifies
 * them. Queries, checkouts and checkins resolve entries through FindLicense.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

using Xsa;
using Xsa.SystemConfig;
using Xsa.InstConfiguration;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using LicCommon = Agilent.SA.LicenseCommonInterfaces;

namespace Agilent.SA.LicenseHandler
{
	/// <summary>
	/// Acts both as a license source and as a provider: lookups and checkouts delegate to
	/// ServiceEnabledLicenseInfo entries, while calls to the storage coordinator keep the matching
	/// IPhysicalLicense objects in step.
	/// </summary>
	internal sealed class ServiceEnabledLicenseCache : IPhysicalLicenseSource, Agilent.SA.LicenseHandlerInterfaces.IPhysicalLicenseProvider, IDisposable
	{
		private const char RegistryLicenseSeparator = ';';
		private const string ServiceEnabledLicenseRegistryValueName = "Service"; // value name used to store non-ALS keys. Historical "Service" 
		private const char ModifierClauseSeparator = '@';

        /// <summary>
        /// Holds the derived HMAC key only between DeMangleKeyPieces and InstantiateSHA1, which
        /// clears it once the hasher is built.
        /// </summary>
        private byte[] m_key;
		/// <summary>
		/// Length in bytes of a SHA-1 digest; GenerateAuthCode reads only the last four of these
		/// twenty bytes.
		/// </summary>
		private const int HashCodeSize = 20;		
		private IInstalledLicenseStorageCoordinator m_licenseStorageCoordinator;
		private HMACSHA1 m_HMACSHA1;
		private uint m_latestChallengeCode;		// Challenge code passed to the FE client 
		/// <summary>
		/// Set with each new challenge; ValidateAuhorizationCode refuses any code once more than
		/// twelve hours have passed since this time.
		/// </summary>
		private DateTime m_latestChallengeCodeTime;
		private bool m_disposed;
		private static TraceSwitch DebugSwitch { get { return LicenseHandler.DebugSwitch; } }

		#region timer
		/// <summary>
		/// In milliseconds, so the timer first fires one minute after it is created and then once a
		/// minute.
		/// </summary>
		private const int LicenseCheckInterval = 60000;		// Timer refresh value 
		private Timer m_licenseCheckTimer;
		#endregion

        #region Keys for sha1 generation
        private static readonly char[] RegistryLicenseSeparators = { RegistryLicenseSeparator };
        private static readonly char[] ModifierClauseSeparators = { ModifierClauseSeparator };
        /// <summary>
        /// Drawn once per process from the shared random sequence; the two instance key arrays
        /// below are stored passed through the mangle calls with it, and DeMangleKeyPieces passes
        /// them through the same calls with the same mask.
        /// </summary>
        private static int m_keyMask = KeyMangler.GenericRandomSequence.Next();
        private int[] m_keyIF = KeyMangler.MangleIntegers(MangledKeyConstants.Key1_IF, m_keyMask);
        private byte[] m_keyBR = KeyMangler.MangleBytes(MangledKeyConstants.Key1_BR, m_keyMask);
        #endregion

        #region database
        /// <summary>
        /// Starts at construction time, so the two-hour periodic save in OnLicenseCheckTick counts
        /// from creation until the first actual save.
        /// </summary>
        private DateTime m_lastRegistrySave = DateTime.Now;
		/// <summary>
		/// The same lock also serialises timer creation and disposal and the registry reads and
		/// writes.
		/// </summary>
		private object m_lockObj = new object();	// locks the m_licenses dictionary
		/// <summary>
		/// Sorted by key order, which fixes the order of entries in the saved registry string;
		/// holds at most one entry per exact feature/version key.
		/// </summary>
		private SortedDictionary<LicCommon.PhysicalLicenseKey, ServiceEnabledLicenseInfo> m_licenses = new SortedDictionary<LicCommon.PhysicalLicenseKey, ServiceEnabledLicenseInfo>();
		#endregion

		/// <summary>
		/// NoChange means nothing was stored or altered; AlreadyLicensed means an ALP or bundle
		/// license already covers the key.
		/// </summary>
		internal enum LicenseActionResult { NoChange, Success, FailedAuthentication, AlreadyLicensed }

		#region Construction and destruction
		/// <summary>
		/// The key parts go into ServiceEnabledLicenseInfo's static fields, so every instance of
		/// that class sees the last values given here. DeMangleKeyPieces must run before
		/// InstantiateSHA1, which reads m_key and then clears it.
		/// </summary>
		public ServiceEnabledLicenseCache(IInstalledLicenseStorageCoordinator licStorageCoordinator, int[] keyHI, byte[] keyBF, int keyMask)
		{
            ServiceEnabledLicenseInfo.ExtKeyMask = keyMask;
            ServiceEnabledLicenseInfo.KeyBF = keyBF;
            ServiceEnabledLicenseInfo.KeyHI = keyHI;
            m_licenseStorageCoordinator = licStorageCoordinator;
			GenerateChallengeCode();
			DeMangleKeyPieces(keyHI, keyBF, keyMask);
			InstantiateSHA1();
		}
		
		/// <summary>
		/// Gathers five key parts, two from the caller under its mask and three held by this class,
		/// has KeyDemangler combine them, and stores the result passed through MangleBytes with
		/// m_keyMask; InstantiateSHA1 passes it through the same call again before use.
		/// </summary>
		private void DeMangleKeyPieces(int[] keyHI, byte[] keyBF, int keyMask)
		{
			List<object> keyPieces = new List<object>();
			keyPieces.Add(KeyMangler.MangleIntegers(keyHI, keyMask));
			keyPieces.Add(KeyMangler.MangleIntegers(m_keyIF, m_keyMask));
			keyPieces.Add(KeyMangler.MangleBytes(m_keyBR, m_keyMask));
			keyPieces.Add(KeyMangler.MangleBytes(keyBF, keyMask));
			keyPieces.Add(MangledKeyConstants.Key1_IR);
			// componants into a byte array that can seed the HMACSHA1 constructor
			m_key = KeyMangler.MangleBytes(KeyDemangler.DemangleKey(keyPieces), m_keyMask);		
		}
		
		private void InstantiateSHA1()
		{
            // note: sha1 keyed-hashing protocol start with a key length that is exactly 512 bits, or 64 bytes; this is the reason for the yucky little hash on the demangled pieces above
            m_HMACSHA1 = new HMACSHA1(KeyMangler.MangleBytes(m_key, m_keyMask));
            m_key = null;   // a good security practice
		}
		#endregion
		
		#region License code handshaking code

		/// <summary>
		/// Each call replaces the stored challenge and restarts the twelve-hour window, so an
		/// authorization code computed for any earlier challenge no longer validates.
		/// </summary>
		public uint GenerateChallengeCode()
		{
			m_latestChallengeCodeTime = DateTime.Now;
			m_latestChallengeCode = (uint)KeyMangler.GenericRandomSequence.Next(1, Int32.MaxValue);
			return m_latestChallengeCode;
		}
		
		/// <summary>
		/// Checks only the latest challenge: one issued 13 hours ago is refused before any hash is
		/// computed, while one issued an hour ago passes only if the code equals GenerateAuthCode
		/// of that challenge.
		/// </summary>
		private bool ValidateAuhorizationCode(uint authCode)
		{
			if ((DateTime.Now - m_latestChallengeCodeTime).TotalHours > 12.0 )
			{
				return false;
			}
			return authCode == GenerateAuthCode(m_latestChallengeCode);
		}
		
		/// <summary>
		/// Hashes the text "model,serial,challenge" with the challenge zero-padded to ten digits
		/// (challenge 42 gives "0000000042"), then packs digest bytes 16 to 19 big-endian: byte 16
		/// lands in bits 24–31 and byte 19 in bits 0–7.
		/// </summary>
		private uint GenerateAuthCode(uint challenge)
		{
			string sn = Agilent.SA.SystemApplication.SystemInfo.SerialNumber;
			string mn = Agilent.SA.SystemApplication.SystemInfo.ModelNumber;
			string msg = string.Format("{0},{1},{2:0000000000}", mn, sn, challenge); 
			byte[] msgBuffer = m_HMACSHA1.ComputeHash(ToByteArray(msg));
			// In hex: truncate to least significant 8 digits
			uint result = 0;
			for (int i = 16; i < HashCodeSize; i++)  
			{  
				result |= ((uint)msgBuffer[i] << ((19 - i) * 8));  
			}  
			return result;
		}

		/// <summary>
		/// Maps each character to one byte by its code; Convert.ChangeType throws OverflowException
		/// for any character above 255, so the hashed text must be single-byte characters.
		/// </summary>
		private byte[] ToByteArray(string text)
		{
			byte[] b = new byte[text.Length];
			for ( int i = 0; i < text.Length; i++ )
			{
				b[i] = (byte)Convert.ChangeType(text[i], typeof(byte));
			}
			return b;
		}
		#endregion 
		
		#region AddLicense
		// Deprecated
		internal LicenseActionResult AddLicense(IPhysicalLicense physicalLicense, string password, string modifiers)
		{
            return LicenseActionResult.FailedAuthentication;
		}


        // add by string
        internal LicenseActionResult AddLicense(string feature, string version, uint authCode, string modifiers)
		{
            // Requests without a version thereby address the same key as stored version 1.000
            // entries.
            if (string.IsNullOrWhiteSpace(version)) {
                version = "1.000";      // PL5 licenses which was originally unversioned
            }
            LicCommon.PhysicalLicenseKey key = new LicCommon.PhysicalLicenseKey(feature, version);
			// A failed check returns before the lock is taken, so the table and registry stay
			// untouched.
			if (!ValidateAuhorizationCode(authCode))
			{
				if (DebugSwitch.TraceWarning)
				{
					Trace.WriteLine(string.Format("ServiceEnabledLicenses.AddLicense({0}) invalid authorization code: {1}", key, authCode), DebugSwitch.DisplayName);
				}
				return LicenseActionResult.FailedAuthentication;
			}

			LicenseActionResult result = AddLicense(key, false, modifiers);
			return result;
		}
		
		/// <summary>
		/// Shared by user adds (addAsIs false) and registry recall (addAsIs true). With addAsIs
		/// true an existing entry is left as stored and the result stays NoChange, so nothing is
		/// re-saved, but the storage coordinator and physical license are still updated.
		/// </summary>
		private LicenseActionResult AddLicense(LicCommon.PhysicalLicenseKey key, bool addAsIs, string modifiers = null)
		{
			ServiceEnabledLicenseInfo license = null;
			LicenseActionResult result = LicenseActionResult.NoChange;
            // lock the database while we modify it
            lock (m_lockObj)
			{
				// if key match any version, remove those individual licenses
				// that we previously added.
				if (IsAlreadyLicensed(key))
				{
					// An ALP or bundle license takes precedence, so any service entry for the key
					// is dropped; the return below skips the registry save, storage update and
					// notification.
					if (m_licenses.ContainsKey(key)) 
					{
						m_licenses.Remove(key);
						result = LicenseActionResult.AlreadyLicensed;
					}
					if (DebugSwitch.TraceInfo)
					{
						Trace.WriteLine(string.Format("ServiceEnabledLicenses.AddLicense({0}) already licensed by ALS, no add required", key), DebugSwitch.DisplayName);
					}
					return result;

				}


				if (m_licenses.ContainsKey(key))
				{
					license = m_licenses[key];
					if (!addAsIs)
					{
						// The incoming modifiers are wrapped in a fresh info and merged into the
						// stored entry; Update decides whether that counts as a change.
						ServiceEnabledLicenseInfo oldInfo = new ServiceEnabledLicenseInfo(key, modifiers);
						result = license.Update(oldInfo);
					}
				}
				else if (!addAsIs) // Normal Add
				{
					license = new ServiceEnabledLicenseInfo(key, modifiers);
					m_licenses.Add(key, license);
					result = LicenseActionResult.Success;
				}
			}

			// If this was a user-initiated saveable event, save changes into the registry.
			if (result != LicenseActionResult.NoChange)
			{
				// Only a real change writes the registry and starts the expiry timer, which
				// StartTimerIfNeeded creates at most once.
				SaveToRegistry();			// save into registry
				StartTimerIfNeeded();
			}

			// update the physical license database
			m_licenseStorageCoordinator.UpdatePhysicalLicenseList(key);

			// send state changes out to corespondent license handler
			IPhysicalLicense pl = GetPhysicalLicense(key);
			// Physical license objects belong to the storage coordinator; when it has none for the
			// key, the state update and notification are skipped.
			if (pl != null)
			{
				SetLicenseState(license, pl);
			}
			
			if (DebugSwitch.TraceInfo)
			{
				Trace.WriteLine(string.Format("ServiceEnabledLicenses.AddLicense() added: {0}", license.ToString()), DebugSwitch.DisplayName);
			}
			return result;
		}
		#endregion
		
		#region RemoveLicense

		// Deprecated
		internal LicenseActionResult RemoveLicense(IPhysicalLicense physicalLicense, string password)
		{
			// Ignores its arguments and always fails, like the matching AddLicense overload.
			return LicenseActionResult.FailedAuthentication;
		}

        // remove by string
        internal LicenseActionResult RemoveLicense(string feature, string version, uint authCode)
		{
			LicenseActionResult result = LicenseActionResult.NoChange;
            // Unlike the add path, the version is passed to the key as given, with no default for
            // a blank one.
            LicCommon.PhysicalLicenseKey key = new LicCommon.PhysicalLicenseKey(feature, version);
			if (!ValidateAuhorizationCode(authCode))
			{
				if (DebugSwitch.TraceWarning)
				{
					Trace.WriteLine(string.Format("ServiceEnabledLicenses.RemoveLicense({0}) invalid authorization code: {1}", key, authCode), DebugSwitch.DisplayName);
				}
				return LicenseActionResult.FailedAuthentication;
			}
			
            result = RemoveLicense(key);
			return result;
		}
		
		/// <summary>
		/// Removal takes effect at once: the entry leaves the table and the registry, its
		/// expiration is clamped to now so the reset physical license shows the removal time rather
		/// than a future date, and its state becomes Empty with an AuthorityRemoved notification.
		/// </summary>
		private LicenseActionResult RemoveLicense(LicCommon.PhysicalLicenseKey key)
		{
			DateTime now = DateTime.Now;
			ServiceEnabledLicenseInfo license = null;
            lock (m_lockObj)
			{
				// This is an 'expire' event: Move our expiration record up to current time so we can track for a remove event
				if (!m_licenses.ContainsKey(key))
				{
					return LicenseActionResult.NoChange;
				}
				
				// Move our expiration record up to current time so we can track for a remove event
				license = m_licenses[key];
				m_licenses.Remove(key);
				if (license.ExpirationDate > now)
				{
					license.ExpirationDate = now;
				}
			}			
			SaveToRegistry();			// save into registry
			// Read after the lock is released; an empty table stops the timer, and
			// StartTimerIfNeeded recreates it on the next change.
			if (m_licenses.Count == 0)
			{
				StopTimer();
			}
			
			// send state changes out to corespondent license handler
			IPhysicalLicense physicalLicense = GetPhysicalLicense(key);
			if (physicalLicense != null)
			{
				ResetLicenseState(license, physicalLicense, true);
			}
			
			if (DebugSwitch.TraceInfo)
			{
				Trace.WriteLine(string.Format("ServiceEnabledLicenses.RemoveLicense() removed: {0}", license.ToString()), DebugSwitch.DisplayName);
			}
			return LicenseActionResult.Success;
		}
		
		// Returns a physicalLicense from the storage manager if it exists
		private IPhysicalLicense GetPhysicalLicense(LicCommon.PhysicalLicenseKey key)
		{
			// Without a coordinator this yields null, so callers skip the state update.
			if (m_licenseStorageCoordinator == null)
			{
				return null;
			}
			return m_licenseStorageCoordinator.GetPhysicalLicense(key);
		}
		#endregion
		
		#region Query license information

		// This version will find others if it isAlruadyLicensed() by ALP/Bundle.
		public LicCommon.PhysicalLicenseKey[] GetAuthorizedKeys()
		{
			List<LicCommon.PhysicalLicenseKey> validKeys = new List<LicCommon.PhysicalLicenseKey>();
			// get valid keys among ServiceEnabledLicenses
			DateTime now = DateTime.Now;
			lock (m_lockObj)
			{
				foreach (LicCommon.PhysicalLicenseKey key in m_licenses.Keys)
				{
					ServiceEnabledLicenseInfo license = m_licenses[key];
					if (license.ExpirationDate > now)
					{
						validKeys.Add(license.Key);
					}
				}
			}
			return validKeys.ToArray();
		}
		
		public DateTime GetExpirationDate(LicCommon.PhysicalLicenseKey key)
		{
			ServiceEnabledLicenseInfo license = FindLicense(key);
			if (license == null) {
				// A missing key yields a time 24 hours before now, so callers comparing against
				// the current time see it as expired.
				return DateTime.Now.Subtract(new TimeSpan(24, 0, 0));
			}
			return license.ExpirationDate;
		}

        public bool IsLicensed(string groupId, LicCommon.GroupByEnum searchBy = LicCommon.GroupByEnum.Any)
        {
            lock (m_lockObj)
            {
                foreach (LicCommon.PhysicalLicenseKey key in m_licenses.Keys)
                {
                    ServiceEnabledLicenseInfo license = m_licenses[key];
                    // Stops at the first entry that both matches the group and is valid; group
                    // matching is decided by ServiceEnabledLicenseInfo.MatchesGroup.
                    if (license.MatchesGroup(groupId, searchBy) && license.IsValid)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool IsLicensed(IPhysicalLicenseCreationInfo createInfo)
        {
            return IsLicensed(createInfo.Key);
        }

        public bool IsLicensed(IPhysicalLicense physicalLicense)
        {
            return IsLicensed(physicalLicense.Key);
        }
		
		/// <summary>
		/// Goes through FindLicense, so for a key that matches any version only the highest stored
		/// version counts: with 1.000 valid and 2.000 expired, the answer is false.
		/// </summary>
		public bool IsLicensed(LicCommon.PhysicalLicenseKey key)
		{
			ServiceEnabledLicenseInfo license = FindLicense(key);
			if (license == null) {
				return false;
			}
			return license.IsValid;
		}
		
		public bool IsLicensed(string feature, string version)
		{
			LicCommon.PhysicalLicenseKey key = new LicCommon.PhysicalLicenseKey(feature, version);
			return IsLicensed(key);
		}
		
		private bool IsAlreadyLicensed(LicCommon.PhysicalLicenseKey key)
		{
			// Either an ALP or a bundle license is enough; ALP is asked first.
			if (m_licenseStorageCoordinator.IsLicensedByALP(key))
			{
				return true;
			}
			
			if ( m_licenseStorageCoordinator.IsLicensedByBundle(key))
			{
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Returns the version text of every stored entry with exactly this feature, valid or not;
		/// a blank feature gives an empty list.
		/// </summary>
		public IEnumerable<string> GetLicenseVersions(string feature)
		{
			List<string> results = new List<string>();
			if (String.IsNullOrWhiteSpace(feature)) {
				return results;
			}
			
			lock (m_lockObj)
			{
                foreach (LicCommon.PhysicalLicenseKey key in m_licenses.Keys)
				{
					if (key.Feature == feature)
					{
						results.Add(key.VersionText);
					}
				}
			}
			return results;
		}

        public IEnumerable<LicCommon.PhysicalLicenseKey> GetMatchingKeys(string groupId, LicCommon.GroupByEnum searchBy = LicCommon.GroupByEnum.Any)
        {
            // The sorted set gives the caller a snapshot in key order that later table changes do
            // not affect.
            SortedSet<LicCommon.PhysicalLicenseKey> results = new SortedSet<LicCommon.PhysicalLicenseKey>();

            lock (m_lockObj)
            {
                foreach (LicCommon.PhysicalLicenseKey key in m_licenses.Keys)
                {
                    ServiceEnabledLicenseInfo license = m_licenses[key];
                    if (license.MatchesGroup(groupId, searchBy) && license.IsValid && !results.Contains(key))
                    {
                        results.Add(key);
                    }
                }
            }
            return results;
        }
        #endregion 
		

		#region Update License State
		
		/// <summary>
		/// Keys not in the table are ignored, leaving the physical license as it was.
		/// </summary>
		public void SetLicenseState(IPhysicalLicense physicalLicense)
		{
            LicCommon.PhysicalLicenseKey key = physicalLicense.Key;
            if (m_licenses.ContainsKey(key))
            {
                SetLicenseState(m_licenses[key], physicalLicense);
            }
        }

        /// <summary>
        /// The physical license shows the entry's expiration and a fixed key text, becomes Owned
        /// when nobody has checked it out and CheckedOut otherwise, and is told it was Authorized.
        /// </summary>
        private void SetLicenseState(ServiceEnabledLicenseInfo licInfo, IPhysicalLicense physicalLicense)
		{
			Trace.WriteLineIf(DebugSwitch.TraceVerbose, "Setting status for PhysicalLicense: " + licInfo.Key, DebugSwitch.DisplayName);
			physicalLicense.ExpirationDate = licInfo.ExpirationDate.ToString();
			physicalLicense.LicenseKey = "Agilent Service Authorized";
			physicalLicense.State = licInfo.GetCheckoutState() == PhysLicCheckoutState.notCheckedOut ?
									PhysicalLicenseState.Owned 
									: PhysicalLicenseState.CheckedOut;
			FireNotification(physicalLicense, PhysicalLicenseEventType.Authorized); // just added a friendly license
		}
		#endregion
		
		#region Reset License State
		/// <summary>
		/// Skipped while an ALP or bundle license still covers the key, so revoking the service
		/// entry does not clear a license granted another way. Otherwise removed gives Empty with
		/// AuthorityRemoved, and expiry gives Expired with AuthorityExpired.
		/// </summary>
		private void ResetLicenseState(ServiceEnabledLicenseInfo licInfo, IPhysicalLicense physicalLicense, bool removed)
		{
            if (IsAlreadyLicensed(licInfo.Key))
            {
                Trace.WriteLineIf(DebugSwitch.TraceVerbose, "ServiceEnabledLicense: Licensed by ALS or Bundle, no need to reset PhysicalLicense state: " + licInfo.Key, DebugSwitch.DisplayName);
                return;
            }

			Trace.WriteLineIf(DebugSwitch.TraceVerbose, "Resetting status for PhysicalLicense: " + licInfo.Key, DebugSwitch.DisplayName);
			physicalLicense.ExpirationDate = licInfo.ExpirationDate.ToString();
			physicalLicense.LicenseKey = string.Empty;
			physicalLicense.State = removed ? PhysicalLicenseState.Empty : PhysicalLicenseState.Expired;
			FireNotification(physicalLicense,
            removed ? PhysicalLicenseEventType.AuthorityRemoved : PhysicalLicenseEventType.AuthorityExpired); // just revoked a friendly license
		}
		#endregion

        #region helpers
        /// <summary>
        /// Exceptions from a listener are traced and swallowed, so one failing notification cannot
        /// abort an add, a remove or a timer tick, including one running under the lock.
        /// </summary>
        private void FireNotification(IPhysicalLicense physicalLicense, PhysicalLicenseEventType eventType) {
            try {
                physicalLicense.Notify(eventType);
            } catch (Exception exc) {
                string msg = string.Format("{0} while firing {1}.Notify({2})", exc.GetType().Name, physicalLicense.Feature, eventType);
                Trace.WriteLine(string.Format("{0}:\nMessage:{1}\nStackTrace:\n{2}", msg, exc.Message, exc.StackTrace), DebugSwitch.DisplayName);
                if (exc.InnerException != null) {
                    Trace.WriteLine(string.Format("Inner Message: {0}\nInner StackTrace:\n{1}", exc.InnerException.Message, exc.InnerException.StackTrace));
                }
            }
        }
        #endregion

        #region Timer
        private void StartTimerIfNeeded()
		{
			// The null check under the lock makes repeated calls harmless, so callers start it
			// after every change without tracking state.
			lock (m_lockObj)			// lock timer creation to prevent multi instantiation by multiple threads
			{
				if (m_licenseCheckTimer != null)
				{
					return;
				}
				Trace.WriteLineIf(DebugSwitch.TraceVerbose, "Starting Service Enabled License Check Timer", DebugSwitch.DisplayName);
				m_licenseCheckTimer = new Timer(OnLicenseCheckTick, null, LicenseCheckInterval, LicenseCheckInterval);
			}
		}
		
		private void StopTimer()
		{
			lock (m_lockObj)
			{
				if (m_licenseCheckTimer != null)
				{
					Trace.WriteLineIf(DebugSwitch.TraceVerbose, "Stopping Service Enabled License Check Timer", DebugSwitch.DisplayName);
					// Disabling the timer before Dispose schedules no further ticks; a tick
					// already running can still finish.
					m_licenseCheckTimer.Change(-1, -1);
					m_licenseCheckTimer.Dispose();
					m_licenseCheckTimer = null;
				}
			}
		}
		
		/// <summary>
		/// Runs on a thread-pool thread. Expired entries are collected first and removed in a
		/// second loop, because removing from the dictionary while enumerating its values throws
		/// InvalidOperationException.
		/// </summary>
		private void OnLicenseCheckTick(object state)
		{
			bool toRefreshSavedDatabase = false;
			List<ServiceEnabledLicenseInfo> justExpiredLicenses = new List<ServiceEnabledLicenseInfo>();
			// collect expired licenses; take care of their PhysicalLicense object as well
            lock (m_lockObj)
			{
                foreach (ServiceEnabledLicenseInfo sl in m_licenses.Values)
				{
					if (sl.CheckForJustExpired())
					{
						justExpiredLicenses.Add(sl);
						toRefreshSavedDatabase = true;
						if (DebugSwitch.TraceInfo)
						{
							Trace.WriteLine(string.Format("ServiceEnabledLicenses.OnLicenseCheckTick() expired: {0}", sl.ToString()), DebugSwitch.DisplayName);
						}
					}
				}
				foreach (ServiceEnabledLicenseInfo sl in justExpiredLicenses)
				{
					if ( m_licenses.ContainsKey(sl.Key) )
					{
						m_licenses.Remove(sl.Key);
					}
					// Reset under the lock with removed false, so the physical license becomes
					// Expired and receives AuthorityExpired.
					IPhysicalLicense pl = m_licenseStorageCoordinator.GetPhysicalLicense(sl.Key);
					if (pl != null )
					{
						ResetLicenseState(sl, pl, false);
					}
				}
			}
			
			// The timer stops itself once the table is empty.
			if (m_licenses.Count == 0)
			{
				StopTimer();		// nothing more to license, stop timer
			}
			
			// Any expiry forces an immediate save, so expired entries are not reloaded by the next
			// recall.
			if (toRefreshSavedDatabase || (DateTime.Now - m_lastRegistrySave).TotalHours > 2.0)	// save changed database every 2 hrs 
			{
				SaveToRegistry();
			}
		}

        #endregion Timer
        #region Registry Access
        /// <summary>
        /// Merges saved entries into the table: invalid ones are left out, duplicates keep the
        /// later expiration, and new keys are collected. For example, "A;B;C" with B expired loads
        /// A and C and then rewrites the value without B.
        /// </summary>
        internal void RecallFromRegistry()
		{
			bool needsRefresh = false;
			List<LicCommon.PhysicalLicenseKey> licenseToCall = new List<LicCommon.PhysicalLicenseKey>();
            lock (m_lockObj)
			{
				// Create internal storage from registry value
				string registryValue;
                if (RegHelper.TryGetKeyValue<string>(RegistryKeys.LicenseManagement, ServiceEnabledLicenseRegistryValueName, out registryValue) )
				{
                    try
                    {
                        string[] licenseList = registryValue.Split(RegistryLicenseSeparators, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string licenseString in licenseList)
                        {
                            if (!string.IsNullOrEmpty(licenseString))
                            {
                                // A null parse result is skipped without forcing a rewrite; an
                                // exception anywhere ends parsing, keeps the entries loaded so far
                                // and forces a rewrite that drops the rest.
                                ServiceEnabledLicenseInfo sl = ServiceEnabledLicenseInfo.ParseRegistryFormat(licenseString);
                                if (sl != null)
                                {
                                    // Marks an entry that is past its expiration before IsValid is
                                    // checked.
                                    sl.CheckForJustExpired();
                                    if (!sl.IsValid)
                                    {
                                        needsRefresh = true;
                                    }
                                    else if (m_licenses.ContainsKey(sl.Key))
									{
										if (m_licenses[sl.Key].ExpirationDate < sl.ExpirationDate)
										{
											m_licenses[sl.Key].ExpirationDate = sl.ExpirationDate;
										}
									}
                                    else
                                    {
                                        m_licenses.Add(sl.Key, sl);
										licenseToCall.Add(sl.Key);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        needsRefresh = true;      // error in format
                    }
                }
            }
            if (needsRefresh)
			{
				SaveToRegistry();			// Remove any expired licenses from the registry
			}

			// New keys are announced outside the lock through AddLicense with addAsIs, which
			// updates the storage coordinator and physical license state without re-saving.
			foreach(LicCommon.PhysicalLicenseKey licence in licenseToCall)
			{
				AddLicense(licence, true);
			}

			// Started even when nothing was loaded; the first tick then stops it.
			StartTimerIfNeeded();
		}
		
		/// <summary>
		/// Writes the whole table as entries joined by ';', and an empty table writes an empty
		/// string; it also restarts the two-hour save clock.
		/// </summary>
		internal void SaveToRegistry()
		{
			lock (m_lockObj)
			{
				StringBuilder regString = new StringBuilder();
				foreach (ServiceEnabledLicenseInfo license in m_licenses.Values) 
				{
					if (regString.Length > 0)
					{
						regString.Append(RegistryLicenseSeparator);
					}
					regString.Append(license.ToRegistryFormat());
				}
                RegHelper.SetKeyValue<string>(RegistryKeys.LicenseManagement, ServiceEnabledLicenseRegistryValueName, regString.ToString(), "", false);
				m_lastRegistrySave = DateTime.Now;
			}
		}
        #endregion
        #region LicenseHandlerInterfaces.IPhysicalLicenseProvider Members
        public bool AllowsCheckout
        {
            get { return true; }
        }

        public bool IsActiveLicense(LicCommon.PhysicalLicenseKey licenseKey)
        {
            return IsLicensed(licenseKey);
        }

        public string Name
        {
            get { return ProviderSource.ToString(); }
        }

        public LicenseSourceEnum ProviderSource
        {
            get { return LicenseSourceEnum.Service; }
        }

        /// <summary>
        /// Local checkouts use the client name "&lt;local&gt;", so TryCheckin releases only
        /// checkouts made through this path or with that name.
        /// </summary>
        public bool TryCheckout(LicCommon.PhysicalLicenseKey licenseKey)
		{
			ServiceEnabledLicenseInfo license = FindLicense(licenseKey);
			if (license == null) {
				return false;
			}
			
            return license.CheckOutToClient("<local>");
		}

        public bool TryCheckin(LicCommon.PhysicalLicenseKey licenseKey)
		{
			ServiceEnabledLicenseInfo license = FindLicense(licenseKey);
			if (license == null) {
				return false;
			}
			
            return license.CheckInForClient("<local>");
		}

        public PhysLicCheckoutState GetCheckoutState(LicCommon.PhysicalLicenseKey licenseKey)
        {
            ServiceEnabledLicenseInfo license = FindLicense(licenseKey);
            if (license == null) {
                // Lets callers tell a missing key apart from one that exists but is not checked
                // out.
                return PhysLicCheckoutState.NotFound;
            }
            
            return license.GetCheckoutState();
        }

        #endregion
        #region IDisposable Members
        public void Dispose()
		{
			// Later calls return at once. The first call stops the timer, saves the current table
			// and then empties it, so later queries find nothing while the registry keeps the
			// entries.
			if ( m_disposed )
			{
				return;
			}
            lock (m_lockObj)
            {
                m_disposed = true;
                StopTimer();
                SaveToRegistry();
                m_latestChallengeCode = 0;
                m_licenses.Clear();
            }
		}
        #endregion

        #region internal interface

        internal bool CheckOutToClient(LicCommon.PhysicalLicenseKey key, string client)
        {
            ServiceEnabledLicenseInfo license = FindLicense(key);
            if (license == null) {
                return false;
            } else {
                return license.CheckOutToClient(client);
            }
        }

        internal bool CheckInForClient(LicCommon.PhysicalLicenseKey key, string client) {
            ServiceEnabledLicenseInfo license = FindLicense(key);
            if (license == null) {
                return false;
            } else {
                return license.CheckInForClient(client);
            }
        }

        internal bool IsCheckedOutToClient(LicCommon.PhysicalLicenseKey key, string client) {
            ServiceEnabledLicenseInfo license = FindLicense(key);
            if (license == null) {
                return false;
            } else {
                return license.IsCheckedOutToClient(client);
            }
        }

        internal string GetEnabledBy(LicCommon.PhysicalLicenseKey key) {
            ServiceEnabledLicenseInfo license = FindLicense(key);
            if (license == null) {
                return string.Empty;
            } else {
                string msg = "Enabled by service";
                // The checkout summary is appended only when Count is nonzero.
                if (license.Count != 0) {
                    msg += string.Format(", {0}", license.CheckoutSummary);
                }
                return msg;
            }
        }

        internal string GetCheckoutSummary(LicCommon.PhysicalLicenseKey key) {
            ServiceEnabledLicenseInfo license = FindLicense(key);
            if (license == null) {
                return string.Empty;
            } else {
                return license.CheckoutSummary;
            }
        }
        
        #endregion
        #region private
        /// <summary>
        /// Every query, checkout and checkin path resolves here. An exact key wins; otherwise, for
        /// a key that matches any version, the entry of the same feature with the greatest Version
        /// is chosen (1.000 and 2.000 stored yields 2.000); else null.
        /// </summary>
        private ServiceEnabledLicenseInfo FindLicense(LicCommon.PhysicalLicenseKey key)
		{
			lock (m_lockObj)
			{
				if ( m_licenses.ContainsKey(key) )
				{
					return m_licenses[key];
				}
				// select the best license that has the same feature code
				if ( key.MatchAnyVersion )
				{
					ServiceEnabledLicenseInfo found = null;
                    foreach (ServiceEnabledLicenseInfo license in m_licenses.Values)
					{
						if ( license.Key.Feature == key.Feature )
						{
							if ( found == null || license.Key.Version.CompareTo(found.Key.Version) > 0)
							{
								found = license;
							}
						}
					}
					return found;
				}
				
				return null;
			}
		}
        #endregion
    }
}
