/*
 * Supplies licensing text, which GetText returns as an empty string.
 */
namespace Oblatix.ManicTime.Server.Controllers
{
    internal class LicensingTextProvider
    {
        public string GetText()
        {
            return "";
        }
    }
}
