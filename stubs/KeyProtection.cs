// Stand-in for the key-protection template. It holds no key data and decodes nothing: the
// constants are empty, the mangler only masks values in memory (applying it twice gives the
// values back), and the "demangled" key is random bytes drawn once in each process. A handshake
// therefore works inside one process, and no code can be computed from outside it.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Xsa.SystemConfig
{
    /// <summary>
    /// Masks key pieces while they sit in memory
    /// </summary>
    internal static class KeyMangler
    {
        /// <summary>
        /// Random source for masks and challenge codes
        /// </summary>
        internal static readonly Random GenericRandomSequence = new Random();

        internal static int[] MangleIntegers(int[] values, int mask)
        {
            if (values == null)
            {
                return null;
            }
            int[] result = new int[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                result[i] = values[i] ^ mask;
            }
            return result;
        }

        internal static byte[] MangleBytes(byte[] values, int mask)
        {
            if (values == null)
            {
                return null;
            }
            byte[] result = new byte[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                result[i] = (byte)(values[i] ^ (mask >> (8 * (i % 4))));
            }
            return result;
        }
    }

    /// <summary>
    /// Assembles a key from its pieces; here, the key of this process
    /// </summary>
    internal static class KeyDemangler
    {
        private const int KeySize = 64;
        private static readonly byte[] _processKey = NewProcessKey();

        private static byte[] NewProcessKey()
        {
            byte[] key = new byte[KeySize];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);
            }
            return key;
        }

        internal static byte[] DemangleKey(List<object> pieces)
        {
            return (byte[])_processKey.Clone();
        }
    }

    /// <summary>
    /// The key pieces; empty in this stand-in
    /// </summary>
    internal static class MangledKeyConstants
    {
        internal static readonly int[] Key1_HI = new int[0];
        internal static readonly int[] Key1_IF = new int[0];
        internal static readonly byte[] Key1_BR = new byte[0];
        internal static readonly byte[] Key1_BF = new byte[0];
        internal static readonly int[] Key1_IR = new int[0];
        internal static readonly int[] Key9_HI = new int[0];
        internal static readonly int[] Key9_IF = new int[0];
        internal static readonly byte[] Key9_BR = new byte[0];
        internal static readonly byte[] Key9_BF = new byte[0];
        internal static readonly int[] Key9_IR = new int[0];
    }
}
