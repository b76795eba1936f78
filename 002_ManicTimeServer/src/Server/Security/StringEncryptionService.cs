using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server;

internal class StringEncryptionService : IStringEncryptionService
{
    public string E(string value)
    {
        return EncryptHelper.Encrypt(value);
    }

    public string D(string value)
    {
        return EncryptHelper.Decrypt(value);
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
