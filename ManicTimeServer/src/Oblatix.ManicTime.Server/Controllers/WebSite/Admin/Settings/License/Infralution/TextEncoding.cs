/*
 * Two text encodings, hex and Base32, numbered zero and one.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{
    internal enum TextEncoding
    {
        Hex = 0,
        Base32 = 1
    }
}
