/*
 * Client validation outcomes: success, invalid, inactive user or invalid credentials.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    public enum ClientValidStatus
    {
        Success = 0,
        Invalid = 1,
        UserNotActive = 2,
        InvalidCredentials = 3
    }
}
