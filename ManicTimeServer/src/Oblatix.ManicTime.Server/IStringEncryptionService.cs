/*
 * A service interface of three methods, each taking one string and returning one.
 */
namespace Oblatix.ManicTime.Server
{
    public interface IStringEncryptionService
    {
        string E(string value);
        string D(string value);
        string DOrNull(string value);
    }
}
