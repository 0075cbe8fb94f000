using System;
using System.Collections.Generic;

namespace Xsa.SystemConfig
{
    /// <summary>
    /// A challenge code issued to one client, and the per-name store of the challenge-code key
    /// pieces (kept mangled with their own mask).
    /// </summary>
    internal class ChallengeCodeEntry
    {
        #region Static key store

        private class KeyPieces
        {
            internal int Mask;
            internal int[] KeyHI;       // Key component (mangled).
            internal byte[] KeyBF;      // Key component (mangled).
        }

        private static Dictionary<string, KeyPieces> _keys = new Dictionary<string, KeyPieces>();

        internal static void AddKey(string name, int mask, int[] keyHI, byte[] keyBF)
        {
            lock (_keys)
            {
                if (!_keys.ContainsKey(name))
                {
                    _keys.Add(name, new KeyPieces
                    {
                        Mask = mask,
                        KeyHI = KeyMangler.MangleIntegers(keyHI, mask),
                        KeyBF = KeyMangler.MangleBytes(keyBF, mask),
                    });
                }
            }
        }

        internal static bool KeyExists(string name)
        {
            lock (_keys)
            {
                return _keys.ContainsKey(name);
            }
        }

        /// <summary>
        /// The HI piece, still mangled with GetKeyMask(name)
        /// </summary>
        internal static int[] GetKeyHI(string name)
        {
            lock (_keys)
            {
                return _keys[name].KeyHI;
            }
        }

        /// <summary>
        /// The BF piece, still mangled with GetKeyMask(name)
        /// </summary>
        internal static byte[] GetKeyBF(string name)
        {
            lock (_keys)
            {
                return _keys[name].KeyBF;
            }
        }

        internal static int GetKeyMask(string name)
        {
            lock (_keys)
            {
                return _keys[name].Mask;
            }
        }

        /// <summary>
        /// A code as the user types it (decimal); 0 when it is not a number
        /// </summary>
        internal static uint ParseCode(string code)
        {
            uint value;
            return uint.TryParse((code ?? string.Empty).Trim(), out value) ? value : 0;
        }

        #endregion

        #region Challenge

        /// <summary>
        /// How long an issued challenge can be answered
        /// </summary>
        private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(10);

        private string _name;
        private DateTime _issued = DateTime.MinValue;

        public ChallengeCodeEntry(string name)
        {
            _name = name;
        }

        internal uint ChallengeCode { get; private set; }

        internal bool IsExpired
        {
            get { return DateTime.UtcNow - _issued > ChallengeLifetime; }
        }

        /// <summary>
        /// Issues a new random challenge, replacing the one before
        /// </summary>
        internal uint GenerateChallengeCode()
        {
            ChallengeCode = (uint)KeyMangler.GenericRandomSequence.Next(1, Int32.MaxValue);
            _issued = DateTime.UtcNow;
            return ChallengeCode;
        }

        public override string ToString()
        {
            return string.Format("{0}: {1:0000000000}{2}", _name, ChallengeCode, IsExpired ? " (expired)" : string.Empty);
        }

        #endregion
    }
}
