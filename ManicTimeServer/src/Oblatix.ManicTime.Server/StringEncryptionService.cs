/*
 * E and D pass strings through Security.Crypter encryption and decryption. DOrNull turns a
 * CryptographicException thrown while decrypting into null, while any other exception still
 * propagates.
 */
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server;

internal class StringEncryptionService : IStringEncryptionService
{
    public string E(string value)
    {
        return Security.Crypter.Encrypt(value);
    }

    public string D(string value)
    {
        return Security.Crypter.Decrypt(value);
    }

    public string DOrNull(string value)
    {
        try
        {
            return D(value);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
