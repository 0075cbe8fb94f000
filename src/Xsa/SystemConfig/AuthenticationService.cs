using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;

namespace Xsa.SystemConfig
{
    /// <summary>
    /// Callers must be strong-name signed with exactly this public key blob.
    /// </summary>
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = DemandedPublicKey)]
    internal sealed class AuthenticationService
    {
        #region Constants

        internal const string DemandedPublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8";

        /// <summary>
        /// HMAC-SHA1 output is 20 bytes; only the last 4 become the code.
        /// </summary>
        private const int HashCodeSize = 20;

        #endregion

        #region Static methods and data

        private class KeyEntry
        {
            private string Name;               // Authentication service we want to add a key for.

            internal int[] KeyIF;	    // Key component (mangled).
            internal byte[] KeyBR;            // Key component (mangled).
            internal byte[] Key;            // Encryption key (mangled).

            public KeyEntry(string name, int[] keyIF, byte[] keyBR)
            {
                this.Name = name;
                // The pieces are held only in mangled form under the process-wide _keyMask.
                // DeMangleKeyPieces applies the same mask again before assembly.
                this.KeyIF = KeyMangler.MangleIntegers(keyIF, _keyMask);
                this.KeyBR = KeyMangler.MangleBytes(keyBR, _keyMask);
            }

            public override string ToString()
            {
                return Name;
            }
        }

        private static AuthenticationService _instance;

        private static int _keyMask = KeyMangler.GenericRandomSequence.Next();
        private static Dictionary<string, KeyEntry> _keys = new Dictionary<string, KeyEntry>();

        /// <summary>
        /// The first registration for a name wins, and later calls with the same name are ignored.
        /// </summary>
        internal static void AddKey(string name, int[] keyIF, byte[] keyBR)
        {
            if (!_keys.ContainsKey(name))
            {
                _keys.Add(name, new KeyEntry(name, keyIF, keyBR));
            }
        }

        internal static bool HasKeyEntry(string name)
        {
            return _keys.ContainsKey(name);
        }

        internal static string[] KeyNames
        {
            get { return _keys.Keys.ToArray(); }
        }

        #endregion

        #region Data

        /// <summary>
        /// Holds one HMAC per validator name, keyed with that name's assembled key.
        /// </summary>
        private Dictionary<string, HMACSHA1> _validatorTable = new Dictionary<string, HMACSHA1>();

        // These two get together when we add an entry to the _processChallengeCodes list.
        // At the moment, we never remove an entry from the list.
        private object _stateLock = new object();
        private SortedDictionary<string, ChallengeCodeEntry> _processChallengeCodes = new SortedDictionary<string, ChallengeCodeEntry>();

        #endregion

        #region Constructor

        private AuthenticationService()
        {
        }

        #endregion

        #region Singleton pattern methods

        public static AuthenticationService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AuthenticationService();
                }
                return _instance;
            }
        }

        #endregion

        #region Non-static methods

        internal bool HasValidator(string name)
        {
            return _validatorTable.ContainsKey(name);
        }

        /// <summary>
        /// Add a validation entity. The number of validation entities that can be added is limited by the
        /// number of keys that the AuthenticationService knows about.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="keyIR"></param>
        internal void AddValidator(string name, int[] keyIR)
        {
            // Mangle this piece for the time we are sitting in this method...
            int[] keyIRMangled = KeyMangler.MangleIntegers(keyIR, _keyMask);

            // Already have a validator for this name
            if (_validatorTable.ContainsKey(name))
            {
                return;
            }

            // No key pieces are known for this name.
            if (!ChallengeCodeEntry.KeyExists(name))
            {
                return;
            }

            // The key assembled here is consumed by InstantiateSHA1. A validator is only created
            // if AddKey registered the name.
            DeMangleKeyPieces(name, ChallengeCodeEntry.GetKeyHI(name), ChallengeCodeEntry.GetKeyBF(name), ChallengeCodeEntry.GetKeyMask(name), keyIRMangled);

            InstantiateSHA1(name);
        }

        /// <summary>
        /// Returns a list of validator names that have been added by AddValidator().
        /// </summary>
        internal string[] ValidatorNames
        {
            get { return _validatorTable.Keys.ToArray(); }
        }

        private void InstantiateSHA1(string name)
        {
            if (_keys.ContainsKey(name))
            {
                if (_keys[name].Key != null)
                {
                    _validatorTable.Add(name, new HMACSHA1(KeyMangler.MangleBytes(_keys[name].Key, _keyMask)));
                    // The assembled key is cleared after use. Together with the HasValidator check
                    // above, this keeps Dictionary.Add from seeing the same name twice.
                    _keys[name].Key = null; // no longer needed to keep this in memory
                }
            }
        }

        /// <summary>
        /// We've received our "final" component, so do the key assembly.
        /// </summary>
        private void DeMangleKeyPieces(string name, int[] keyHI, byte[] keyBF, int keyMask, int[] keyIR)
        {
            if (_keys.ContainsKey(name))
            {
                // Assemble the key
                List<object> pieces = new List<object>();

                // DemangleKey depends on this order. HI and BF use the per-name mask from
                // ChallengeCodeEntry, while IF, BR and IR use _keyMask.
                pieces.Add(KeyMangler.MangleIntegers(keyHI, keyMask));
                pieces.Add(KeyMangler.MangleIntegers(_keys[name].KeyIF, _keyMask));
                pieces.Add(KeyMangler.MangleBytes(_keys[name].KeyBR, _keyMask));
                pieces.Add(KeyMangler.MangleBytes(keyBF, keyMask));
                pieces.Add(KeyMangler.MangleIntegers(keyIR, _keyMask));

                _keys[name].Key = KeyMangler.MangleBytes(KeyDemangler.DemangleKey(pieces), _keyMask);
            }
        }

        /// <summary>
        /// Called by a service client to retrieve a random value that it can mix with its name
        /// and send off to a challenge blade.
        /// </summary>
        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = DemandedPublicKey)]
        public uint GenerateChallengeCode(string procConfigName)
        {
            uint randomValue = 0;

            lock (_stateLock)
            {
                // There is one entry per procConfigName, reused on later calls, and entries are
                // never removed.
                var checkCodeEntry = _processChallengeCodes.ContainsKey(procConfigName) ?
                    _processChallengeCodes[procConfigName] : new ChallengeCodeEntry(procConfigName);

                if (!_processChallengeCodes.ContainsKey(procConfigName))
                    _processChallengeCodes.Add(procConfigName, checkCodeEntry);

                randomValue = checkCodeEntry.GenerateChallengeCode();
            }

            return randomValue;
        }

        /// <summary>
        /// Called by a service client to see if authorization was granted by the challenge blade.
        /// </summary>
        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = DemandedPublicKey)]
        public bool ValidateAuthorizationCode(string procConfigName, uint authCode, string validatorName)
        {
            // Returns false when no challenge was ever generated for this name, or when it has
            // expired.
            if (!_processChallengeCodes.ContainsKey(procConfigName))
            {
                return false;
            }

            ChallengeCodeEntry checkCodeEntry = _processChallengeCodes[procConfigName];
            if (checkCodeEntry.IsExpired)
            {
                return false;
            }

            uint authCodeCandidate = GenerateAuthCode(procConfigName, checkCodeEntry.ChallengeCode, validatorName);
            bool validated = authCode == authCodeCandidate;

            return validated;
        }

        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = DemandedPublicKey)]
        internal bool ValidateAuthorizationCode(string procConfigName, string authCode, string validatorName)
        {
            return ValidateAuthorizationCode(procConfigName, ChallengeCodeEntry.ParseCode(authCode), validatorName);
        }

        /// <summary>
        /// Called by a service to calculate a response to a procConfigName__RND=nnnn challenge codes.
        /// This should only be called by, say, a Challenge Blade. The calculation is a group
        /// effot between the service that really needs a license (probably is a Measurement
        /// Server) and a Challenge Blade.
        /// </summary>
        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = DemandedPublicKey)]
        public uint GenerateAuthCode(string procConfigName, uint challenge, string validatorName)
        {
            if (!_validatorTable.ContainsKey(validatorName))
            {
                // An unknown validator yields 0.
                return 0;
            }

            string machineName = Environment.MachineName;
            // The machine name is part of the hashed data, so both sides must see the same machine
            // name. The challenge is zero-padded to 10 digits, the width of uint.MaxValue; for
            // example, 42 becomes "0000000042".
            string data = String.Format("{0},{1},{2:0000000000}", machineName, procConfigName, challenge);

            byte[] hash = _validatorTable[validatorName].ComputeHash(Encoding.Unicode.GetBytes(data));

            uint authCode = 0;
            // Hash bytes 16 to 19 are packed big-endian. For example, bytes 01 02 03 04 give
            // 0x01020304.
            for (int i = 16; i < HashCodeSize; i++)
            {
                authCode |= ((uint)hash[i]) << ((19 - i) * 8);
            }

            return authCode;
        }

        #endregion

        #region Testing or debugging support

        /// <summary>
        /// Returns a list of validation challenge codes that are active and not yet expired.
        /// </summary>
        internal ChallengeCodeEntry[] ChallengeCodeStatus
        {
            get { return _processChallengeCodes.Values.ToArray(); }
        }

        internal bool HasChallengeCode(string procConfigName)
        {
            return _processChallengeCodes.ContainsKey(procConfigName);
        }

        #endregion
    }
}
