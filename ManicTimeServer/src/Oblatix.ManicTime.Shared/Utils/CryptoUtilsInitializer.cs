/*
 * Supplies a constant key and IV to CryptoUtils by turning each character of a fixed string into a
 * byte.
 */
using System.Linq;

namespace Oblatix.ManicTime.Shared
{
    internal static class CryptoUtilsInitializer
    {
        internal static void InitializeKey()
        {
            const string key = "z?qmD6xk[PnQfj3s~e3-";
            // The cast keeps only the low 8 bits of each character.
            CryptoUtils.SetKey(key.Select(x => (byte)x).ToArray());
        }

        internal static void InitializeIV()
        {
            const string iv = "XKC)k1rk2jG{U:d-1__/";
            CryptoUtils.SetIV(iv.Select(x => (byte)x).ToArray());
        }
    }
}
