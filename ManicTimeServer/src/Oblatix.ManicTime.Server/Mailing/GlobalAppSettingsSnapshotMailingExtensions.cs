/*
 * Adds a reader for the mailing URL app setting, which is stored under the key mailing.url.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Mailing;

public static class GlobalAppSettingsSnapshotMailingExtensions
{
    public static string? MailingUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string>("mailing.url");
}
