/*
 * Image formats for client screenshots, numbered zero through two.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public enum ClientSettingsScreenshotsImageFormat
    {
        Png = 0,
        Jpg = 1,
        Ico = 2
    }
}
