/*
 * Builds the admin view of email report settings. Mailing counts as enabled when an email host
 * name is configured or the authentication type is "OpenIdConnect". Each configured report is
 * paired with its state record by Id.
 */
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;

using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings
{
    public class EmailReportsSettings
    {
        public bool MailingEnabled { get; set; }
        public List<ServerMailReportSettings> MailReports { get; set; }

        public EmailReportsSettings(IGlobalAppSettingsSnapshot settingsSnapshot)
        {
            MailingEnabled = settingsSnapshot.GetEmailHostName() != null || settingsSnapshot.AuthenticationType() == "OpenIdConnect";

            var reports = settingsSnapshot.GetEmailReportingReports();
            var states = settingsSnapshot.GetEmailReportingStateReports();

            // SingleOrDefault passes null when a report has no state, and throws if two states
            // share its Id.
            MailReports = reports
                .Select(a => a.ToServerMailReportSettings(states.SingleOrDefault(c => c.Id == a.Id)))
                .ToList();
        }
    }
}
