/*
 * Provides authorized endpoints under ui-api/emailReportsSettings to read, create, edit, delete
 * and immediately send scheduled email reports. Each report is stored as a pair of records with
 * the same Id: an EmailReport that holds the periods, recipients, team, subject and time of day,
 * and an EmailReportState. Both pairs are kept as arrays in the global app settings. Reads work on
 * a snapshot. Writes copy both arrays into lists, change them, and replace both arrays through one
 * updater that takes effect on CommitAsync. Each modifying endpoint first returns silently for
 * callers with ModifyNotAllowed, then asserts EditEmailReportsSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings;

[Route("ui-api/emailReportsSettings")]
public class EmailReportsSettingsController : Controller
{
    private readonly Mailer _mailer;
    private readonly IAuthorizer _authorizer;
    private readonly GlobalAppSettings _globalAppSettings;
    /// <summary>
    /// Decides whether save and delete write through a tenant-scoped updater or a global-scope
    /// updater.
    /// </summary>
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TranslationCache _translationCache;

    public EmailReportsSettingsController(
        Mailer mailer,
        IAuthorizer authorizer,
        GlobalAppSettings globalAppSettings,
        IMultitenancySettings multitenancySettings,
        TranslationCache translationCache)
    {
        _mailer = mailer;
        _authorizer = authorizer;
        _globalAppSettings = globalAppSettings;
        _multitenancySettings = multitenancySettings;
        _translationCache = translationCache;
    }

    [Authorize]
    [HttpGet]
    [Route("getMailingSettings")]
    public async Task<EmailReportsSettings> GetMailingSettings(CancellationToken cancellationToken)
    {
        // Reading the settings requires the same permission as editing them.
        await _authorizer.AssertAuthorizationAsync(Operation.EditEmailReportsSettings, cancellationToken);

        var settings = _globalAppSettings.GetSnapshot();
        return new EmailReportsSettings(settings);
    }

    [Authorize]
    [HttpGet]
    [Route("getMailReport")]
    public async Task<ServerMailReportSettings> GetMailReport(string mailReportId, CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.EditEmailReportsSettings, cancellationToken);

        var settings = _globalAppSettings.GetSnapshot();
        var reports = settings.GetEmailReportingReports().ToArray();
        var states = settings.GetEmailReportingStateReports().ToArray();
        // SingleOrDefault gives null when the Id is missing or unknown, and throws if two records
        // share the Id.
        var foundReportRule = reports.SingleOrDefault(a => a.Id == mailReportId);
        var foundStateRule = states.SingleOrDefault(a => a.Id == mailReportId);

        // When nothing is found, a blank settings object is returned so a new-report form still
        // gets defaults.
        var combinedReport = MailReportSettingsHelper.ToServerMailReportSettings(foundReportRule, foundStateRule) ?? new ServerMailReportSettings();
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
        // A report with no stored time of day defaults to 00:30.
        combinedReport.StartTime = combinedReport.StartTime ?? TimeSpan.FromMinutes(30);
        // Both subject templates always come from the current translation and replace anything the
        // helper copied. GetValueOrDefault gives null if a key is absent.
        combinedReport.TeamSubjectTemplate = translation.Mapper.GetValueOrDefault("emailMessage.teamSubjectTemplate");
        combinedReport.SubjectTemplate = translation.Mapper.GetValueOrDefault("emailMessage.everyoneSubjectTemplate");

        return combinedReport;
    }

    [Authorize]
    [HttpPost]
    [Route("saveMailReport")]
    public async Task SaveMailReport(string mailReportId, int teamId, string recipients, bool isWeeklySelected, bool isMonthlySelected, bool isAnnualSelected, string subjectTemplate, string startTime)
    {
        // The ModifyNotAllowed check runs first, so such callers get a silent no-op rather than a
        // permission failure.
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed)) return;
        await _authorizer.AssertAuthorizationAsync(Operation.EditEmailReportsSettings);

        if (!ValidateMailReportParams(isWeeklySelected, isMonthlySelected, isAnnualSelected, recipients)) throw new Exception("Mailing rule validation failed.");

        var settings = _globalAppSettings.GetSnapshot();

        var emailReports = settings.GetEmailReportingReports().ToList();
        var emailReportStates = settings.GetEmailReportingStateReports().ToList();

        EmailReport foundReport;
        EmailReportState foundState;
        // An empty Id means create. One new 32-hex-digit Guid (format "N") is given to both
        // records so they stay paired.
        if (string.IsNullOrEmpty(mailReportId))
        {
            var id = Guid.NewGuid().ToString("N");

            foundReport = new EmailReport { Id = id };
            foundState = new EmailReportState { Id = id };
        }
        else
        {
            foundReport = emailReports.SingleOrDefault(a => a.Id == mailReportId);
            foundState = emailReportStates.SingleOrDefault(a => a.Id == mailReportId);
            // If either half of an existing pair is missing, nothing is saved and the request ends
            // quietly.
            if (foundState == null || foundReport == null)
                return;
            // The found objects are removed here and re-added after being changed, so an edited
            // report moves to the end of both arrays.
            emailReportStates.Remove(foundState);
            emailReports.Remove(foundReport);
        }

        foundReport.IsYearlySelected = isAnnualSelected;
        foundReport.IsMonthlySelected = isMonthlySelected;
        foundReport.IsWeeklySelected = isWeeklySelected;
        // Distinct uses the default case-sensitive string comparison, so "a@x" and "A@x" both
        // remain.
        foundReport.Recipients = recipients.SplitIntoLines().Distinct().ToArray();
        // A team Id of 0 means no team and is stored as null.
        foundReport.TeamId = teamId == 0 ? null : teamId;
        foundReport.Subject = subjectTemplate;
        // TimeSpan.Parse throws on text it cannot read, for example "8:30pm", while "08:30" gives
        // 8 h 30 min. The throw happens before any updater exists, so nothing is stored.
        foundReport.TimeOfDay = TimeSpan.Parse(startTime);

        // The state record is added back unchanged. For a new report it carries only the Id.
        emailReportStates.Add(foundState);
        emailReports.Add(foundReport);

        using var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

        // Both arrays are replaced whole, so the lists must hold every report, not only the edited
        // one.
        updater.SetEmailReportingReports(emailReports.ToArray());
        updater.SetEmailReportingStateReports(emailReportStates.ToArray());

        await updater.CommitAsync(CancellationToken.None);
    }

    [Authorize]
    [HttpPost]
    [Route("deleteMailReport")]
    public async Task DeleteMailReport(string mailReportId)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed)) return;
        await _authorizer.AssertAuthorizationAsync(Operation.EditEmailReportsSettings);
        // An empty Id is ignored here, unlike in save, where it means create.
        if (string.IsNullOrEmpty(mailReportId))
            return;
        var settings = _globalAppSettings.GetSnapshot();

        var reports = settings.GetEmailReportingReports().ToList();
        var states = settings.GetEmailReportingStateReports().ToList();

        var report = reports.SingleOrDefault(a => a.Id == mailReportId);
        var state = states.SingleOrDefault(a => a.Id == mailReportId);

        // Both halves must exist. If only one is present, neither is removed.
        if (report == null || state == null)
            return;

        reports.Remove(report);
        states.Remove(state);

        using var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

        updater.SetEmailReportingReports(reports.ToArray());
        updater.SetEmailReportingStateReports(states.ToArray());

        await updater.CommitAsync(CancellationToken.None);
    }

    [Authorize]
    [HttpPost]
    [Route("sendMailReport")]
    public async Task SendMailReport(string mailReportId)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed)) return;

        await _authorizer.AssertAuthorizationAsync(Operation.EditEmailReportsSettings);

        var settings = _globalAppSettings.GetSnapshot();

        // Sending needs only the EmailReport half; the state record is not read.
        var report = settings.GetEmailReportingReports().SingleOrDefault(a => a.Id == mailReportId);
        if (report == null)
            return;

        // Selected periods are collected in the order Annual, Monthly, Weekly.
        var reportTypes = new List<MailReportType>();
        if (report.IsYearlySelected)
            reportTypes.Add(MailReportType.Annual);
        if (report.IsMonthlySelected)
            reportTypes.Add(MailReportType.Monthly);
        if (report.IsWeeklySelected)
            reportTypes.Add(MailReportType.Weekly);

        // The stored recipient array is joined back into one newline-separated string. A team Id
        // of 0 is mapped to null, as it is on save.
        await _mailer.SendMailAsync(DateTime.Now, string.Join("\n", report.Recipients), report.TeamId == 0 ? null : report.TeamId, true, report.Subject, CancellationToken.None, reportTypes.ToArray());
    }

    /// <summary>
    /// Requires at least one selected period and non-empty recipient text. Whitespace-only text
    /// such as "  " still passes, because only IsNullOrEmpty is checked.
    /// </summary>
    private bool ValidateMailReportParams(bool isWeeklySelected, bool isMonthlySelected, bool isAnnualSelected, string recipients)
    {
        if (!isWeeklySelected && !isMonthlySelected && !isAnnualSelected)
            return false;

        if (string.IsNullOrEmpty(recipients))
            return false;

        return true;
    }
}
