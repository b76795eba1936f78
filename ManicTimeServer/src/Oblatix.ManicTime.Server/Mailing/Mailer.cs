/*
 * Builds HTML report emails and account emails and hands them to the mail sender. The scheduled
 * path starts in SendMailsAsync and runs once per tenant. With multitenancy each user is its own
 * tenant with its own settings scopes. For each tenant, SendMailsForTenantAsync checks CanSend,
 * works out the active time range, and generates one mail per configured report and due period. It
 * sends each mail once its configured time of day has passed, stamps last-sent times on the report
 * states and commits them back to settings. The on-demand, test and password methods render and
 * send straight away, without touching report state.
 */
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Mailing;


/// <summary>
/// Holds no per-call state of its own; every public method reads a fresh settings snapshot, so a
/// settings change takes effect on the next call.
/// </summary>
public class Mailer
{
	private readonly LastActiveTimeReport _lastActiveTimeReport;
	private readonly AnalyticsService _analyticsService;
	private readonly MailTemplateViewModelInstanceBuilder _mailTemplateViewModelBuilder;
	private readonly RazorViewToStringRenderer _viewRenderer;
	private readonly RangeServiceProvider _rangeServiceProvider;
	private readonly MailUrlBuilder _mailUrlBuilder;
	private readonly IUserService _userService;
	private readonly IMailSender _mailSender;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IUserDatabase _userDatabase;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly ServerSettingsScopesAccessor _serverSettingsScopesAccessor;
	private readonly TenantScopeFactory _tenantScopeFactory;
	private readonly ILogger<Mailer> _logger;
	private readonly TenantAccessor _tenantAccessor;
	/// <summary>
	/// Folder the inline logo is read from; it is fixed at construction from the file server's
	/// content folder.
	/// </summary>
	private readonly string _imagesFolder;
	private readonly TranslationCache _translationCache;


	public Mailer(
		LastActiveTimeReport lastActiveTimeReport,
		TranslationCache translationCache,
			AnalyticsService analyticsService,
		MailTemplateViewModelInstanceBuilder mailTemplateViewModelBuilder,
		RazorViewToStringRenderer viewRenderer,
		RangeServiceProvider rangeServiceProvider,
		MailUrlBuilder mailUrlBuilder,
		IUserService userService,
		IMailSender mailSender,
		GlobalAppSettings globalAppSettings,
		IUserDatabase userDatabase,
		IMultitenancySettings multitenancySettings,
		ServerSettingsScopesAccessor serverSettingsScopesAccessor,
		TenantScopeFactory tenantScopeFactory,
		ILogger<Mailer> logger,
		TenantAccessor tenantAccessor)
	{
		_lastActiveTimeReport = lastActiveTimeReport;
		_analyticsService = analyticsService;
		_mailTemplateViewModelBuilder = mailTemplateViewModelBuilder;
		_viewRenderer = viewRenderer;
		_rangeServiceProvider = rangeServiceProvider;
		_mailUrlBuilder = mailUrlBuilder;
		_userService = userService;
		_mailSender = mailSender;
		_globalAppSettings = globalAppSettings;
		_userDatabase = userDatabase;
		_multitenancySettings = multitenancySettings;
		_serverSettingsScopesAccessor = serverSettingsScopesAccessor;
		_tenantScopeFactory = tenantScopeFactory;
		_logger = logger;
		_tenantAccessor = tenantAccessor;
		_translationCache = translationCache;

		_imagesFolder = Path.Combine(FileServer.ContentFolder, "assets");
	}


	/// <summary>
	/// Yields a single inline PNG whose content id lets the rendered HTML reference the logo; being
	/// an iterator, each enumeration builds a new Attachment instance.
	/// </summary>
	private IEnumerable<Attachment> GetAttachments()
	{
		yield return new Attachment
		{
			ContentId = "logo",
			ContentType = MediaTypes.ImagePng,
			FileName = Path.Combine(_imagesFolder, "logo64-with-border.png"),
			IsInline = true
		};
	}


	/// <summary>
	/// Queries the last-active-time report grouped per person with inactive time excluded. Returns
	/// the earliest first-active date and the latest last-active date across all people. It returns
	/// null when the report is empty or no person has a first or last value. A null range makes
	/// every Should*Mail check false, so no scheduled mail goes out.
	/// </summary>
	private async Task<Tuple<Date, Date>> GetActiveTimeRangeAsync(CancellationToken cancellationToken)
	{
		var reportGroupTypes = _analyticsService.GetActiveTimeReportGroupTypes();
		var query = await _analyticsService.CreateReportQueryAsync(reportGroupTypes, showInactive: false, cancellationToken: cancellationToken).ConfigureAwait(false);
		var getLastActiveTimeQuery = _analyticsService.CreateGetLastActiveTimeQuery(GroupByUnit.Person, query);
		var report = await _lastActiveTimeReport.GetAsync(getLastActiveTimeQuery, cancellationToken).ConfigureAwait(false);
		if (report == null || report.Length == 0)
			return null;

		// People without a value are skipped rather than failing the whole range, so one person
		// with data is enough.
		var firstActiveTimes = report.Where(a => a.FirstActiveTime.HasValue).Select(a => a.FirstActiveTime.Value).ToArray();
		var lastActiveTimes = report.Where(a => a.LastActiveTime.HasValue).Select(a => a.LastActiveTime.Value).ToArray();

		if (!firstActiveTimes.Any() || !lastActiveTimes.Any())
			return null;

		return Tuple.Create(new Date(firstActiveTimes.Min()), new Date(lastActiveTimes.Max()));
	}


	/// <summary>
	/// Due when never sent or last sent in an earlier calendar year, and only if data starts in the
	/// previous year or before. Example: in year Y, a range starting in Y-1 qualifies, one starting
	/// in Y does not.
	/// </summary>
	private bool ShouldSendAnnualMail(EmailReportState state, bool selected, Tuple<Date, Date> activeTimeRange)
	{
		if (!selected)
			return false;

		return (!state.YearlyLastSent.HasValue || state.YearlyLastSent.Value.Year < Date.Today.Year) &&
		       activeTimeRange != null && activeTimeRange.Item1.Year <= Date.Today.Year - 1;
	}


	/// <summary>
	/// Due when never sent or last sent in an earlier month. The range must also start before the
	/// first day of the current month, so at least one finished month with activity exists.
	/// </summary>
	private bool ShouldSendMonthlyMail(EmailReportState state, bool selected, Tuple<Date, Date> activeTimeRange)
	{
		if (!selected)
			return false;

		var now = DateTime.Now;
		return (!state.MonthlyLastSent.HasValue || state.MonthlyLastSent.Value.GetMonthFirstDate() < now.GetMonthFirstDate()) &&
		       activeTimeRange != null && activeTimeRange.Item1 < new Date(now.Year, now.Month, 1);
	}


	/// <summary>
	/// Weeks are compared by their start date using the configured first day of week. It is due
	/// when never sent, or when the current week starts after the week of the last send and the
	/// current year is not earlier than that send's year. Activity must also begin in an earlier
	/// year or an earlier week.
	/// </summary>
	private bool ShouldSendWeeklyMail(EmailReportState state, bool selected, Tuple<Date, Date> activeTimeRange, DayOfWeek firstDayOfWeek)
	{
		if (!selected)
			return false;

		return (!state.WeeklyLastSent.HasValue || (Date.Today.WeekStartDate(firstDayOfWeek) > new Date(state.WeeklyLastSent.Value).WeekStartDate(firstDayOfWeek) && Date.Today.Year >= state.WeeklyLastSent.Value.Year)) &&
		       (activeTimeRange != null && (activeTimeRange.Item1.Year < Date.Today.Year || activeTimeRange.Item1.WeekStartDate(firstDayOfWeek) < Date.Today.WeekStartDate(firstDayOfWeek)));
	}


	/// <summary>
	/// Renders the view named by the model and puts all recipients on one mail with the logo
	/// attached, so the array always holds exactly one element.
	/// </summary>
	private Mail[] GenerateMailMessages(string fromAddress, string fromAddressDisplayName, IEnumerable<string> recipients, IMailTemplateViewModel templateViewModel)
	{
		var body = _viewRenderer.RenderViewToString(templateViewModel.TemplateName, templateViewModel);

		return new [] { CreateMail(fromAddress, fromAddressDisplayName, recipients, templateViewModel.Subject, body, GetAttachments()) };
	}


	/// <summary>
	/// An empty or null display name falls back to the address itself. Each recipient string is
	/// parsed by MailAddress, which throws FormatException for a malformed address. Null
	/// attachments are allowed.
	/// </summary>
	private Mail CreateMail(string fromAddress, string fromAddressDisplayName, IEnumerable<string> recipients, string subject, string body, IEnumerable<Attachment> attachments)
	{
		var mail = new Mail
		{
			From = new MailAddress(fromAddress, string.IsNullOrEmpty(fromAddressDisplayName) ? fromAddress : fromAddressDisplayName)
		};

		recipients.Each(r => mail.To.Add(new MailAddress(r)));

		mail.Subject = subject;
		mail.HtmlContent = body;
		attachments?.Each(a => mail.Attachments.Add(a));

		return mail;
	}


	/// <summary>
	/// Any one of these stops every scheduled mail for the tenant: demo mode, no email
	/// configuration, no reports configured, or today being a work-free day for the tenant's range
	/// service.
	/// </summary>
	private bool CanSend(RangeService rangeService)
	{
		var globalSettingsSnapshot = _globalAppSettings.GetSnapshot();

		if (globalSettingsSnapshot.DemoEnabled())
			return false;

		if (globalSettingsSnapshot.GetEmail() == null)
			return false;

		var reports = globalSettingsSnapshot.GetEmailReportingReports();
		if (!reports.Any())
			return false;

		if (rangeService.IsWorkFreeDay(DateTime.Now))
			return false;

		return true;
	}


	/// <summary>
	/// Under multitenancy each user's tenant scope is opened and disposed around its own range
	/// service and send. The settings scopes are set to global plus that user so the settings
	/// getters resolve for that user.
	/// </summary>
	public async Task SendMailsAsync(CancellationToken cancellationToken)
	{
		if (_multitenancySettings.Enabled)
		{
			var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

			foreach (var user in allUsers)
			{
				using (_tenantScopeFactory.Create(user.UserId))
				{
					var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);

					_serverSettingsScopesAccessor.Scopes = new[] { SettingsScope.Global, new SettingsScope("User", user.UserId.ToString()) };
					await SendMailsForTenantAsync(rangeService, cancellationToken).ConfigureAwait(false);
				}
			}
		}
		else
		{
			var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);
			await SendMailsForTenantAsync(rangeService, cancellationToken).ConfigureAwait(false);
		}
	}


	private async Task SendMailsForTenantAsync(RangeService rangeService, CancellationToken cancellationToken)
	{
		// Catches everything so a failure for one tenant is only logged and the caller's loop
		// moves on to the next user.
		try
		{
			if (CanSend(rangeService))
			{
				// Taken before sending so the updated states can later replace their entries while
				// the rest are written back unchanged.
				var states = _globalAppSettings.GetSnapshot().GetEmailReportingStateReports().ToList();
				var activeTimeRange = await GetActiveTimeRangeAsync(cancellationToken).ConfigureAwait(false);
				var hadToSendAnyMail = false;

				var mailsWithEmailReportAndStates = await GenerateMailMessagesWithMailReportAsync(activeTimeRange, cancellationToken).ConfigureAwait(false);

				var sentStates = new Dictionary<string, EmailReportState>();

				foreach (var mailWithEmailReportAndState in mailsWithEmailReportAndStates)
				{
					// The configured time is truncated to whole minutes. Example: 08:30:45 becomes
					// 08:30:00, so a run at 08:15 skips the mail. Its state is not stamped, so a
					// later run generates it again.
					var timeOfDay = mailWithEmailReportAndState.Item2.TimeOfDay;
					var timeToSendForToday = new TimeSpan(timeOfDay.Hours, timeOfDay.Minutes, 0);

					var now = DateTime.Now;
					if(now.TimeOfDay < timeToSendForToday)
						continue;

					try
					{
						await _mailSender.SendAsync(mailWithEmailReportAndState.Item1, false, cancellationToken).ConfigureAwait(false);
					}
					catch (MailSendException e)
					{
						// A partial failure still counts as sent when at least one recipient got
						// the mail. Only a total failure leaves the state unstamped.
						_logger.LogError(e, $"Error sending mail for tenant '{_tenantAccessor.Tenant?.UserId}'.");

						if (!e.SuccessfullySentTo.Any())
							continue;
					}

					// Keyed by state id, so a report that produced several mails, such as weekly
					// and monthly, updates one shared state object that is written once.
					if (!sentStates.ContainsKey(mailWithEmailReportAndState.Item3.Id))
						sentStates.Add(mailWithEmailReportAndState.Item3.Id, mailWithEmailReportAndState.Item3);

					// Each period type stamps its own last-sent field, so the Should*Mail checks
					// treat that period as done on later runs.
					SetMailReportSettingLastSavedDate(sentStates[mailWithEmailReportAndState.Item3.Id], mailWithEmailReportAndState.Item4, DateTime.Now);
					hadToSendAnyMail = true;
				}

				if (hadToSendAnyMail)
				{
					// Entries whose id matches a sent state are swapped for the updated object;
					// SingleOrDefault throws if two stored states share an id.
					var replacedStates = sentStates.Values.Select(b => states.SingleOrDefault(c => c.Id == b.Id));
					states.RemoveRange(replacedStates);
					states.AddRange(sentStates.Values);

					// Multitenancy commits through the current tenant's scopes, otherwise through
					// the global scope. The commits take CancellationToken.None, so cancelling the
					// run does not stop recording mails already sent.
					if (_multitenancySettings.Enabled)
					{
						using var appSettings = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false);
						appSettings.SetEmailReportingStateReports(states.ToArray());
						await appSettings.CommitAsync(CancellationToken.None).ConfigureAwait(false);
					}
					else
					{
						using var appSettings =
							await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
						appSettings.SetEmailReportingStateReports(states.ToArray());
						await appSettings.CommitAsync(CancellationToken.None).ConfigureAwait(false);
					}
				}
			}
		}
		catch (Exception e)
		{
			_logger.LogError(e, $"Error sending mails for tenant '{_tenantAccessor.Tenant?.UserId}'.");
		}
	}


	/// <summary>
	/// SMTP provider id 0 uses the configured from address and any other id uses the SMTP username.
	/// A fixed address is used when the chosen value is empty.
	/// </summary>
	private string GetFromMailAddressFromSettings()
	{
		var settings = _globalAppSettings.GetSnapshot();

		var emailFromAddress = settings.GetEmailSmtpProviderId() == 0
			? settings.GetEmailFromAddress()
			: settings.GetEmailUsername();

		if (!string.IsNullOrEmpty(emailFromAddress))
			return emailFromAddress;

		return "noreply@timetracker.example";
	}


	/// <summary>
	/// Captures one timestamp so every template is built for the same instant. Each tuple carries
	/// the mail, its report, its stored state (null when none exists yet) and the period type,
	/// which the sending loop needs to stamp the right field.
	/// </summary>
	private async Task<Tuple<Mail, EmailReport, EmailReportState, MailReportType>[]> GenerateMailMessagesWithMailReportAsync(Tuple<Date, Date> activeTimeRange, CancellationToken cancellationToken)
	{
		var now = DateTime.Now;

		var mailsWithEmailReportAndStates = new List<Tuple<Mail, EmailReport, EmailReportState, MailReportType>>();
		var globalSettingsSnapshot = _globalAppSettings.GetSnapshot();
		var firstDayOfWeek = globalSettingsSnapshot.GetGeneralFirstDayOfWeek();
		var fromName = globalSettingsSnapshot.GetEmailFromDisplayName();

		var emailReports = globalSettingsSnapshot.GetEmailReportingReports();
		var stateReports = globalSettingsSnapshot.GetEmailReportingStateReports();

		var translation = await _translationCache.GetTranslationAsync(false, cancellationToken: cancellationToken).ConfigureAwait(false);

		foreach (var emailReport in emailReports)
		{
			var state = stateReports.SingleOrDefault(a => a.Id == emailReport.Id);

			var reportTypes = GetReportTypes(state, emailReport, activeTimeRange, firstDayOfWeek);
			foreach (var reportType in reportTypes)
			{
				// A team id of 0 is passed as null to the template builder.
				var templateViewModel = await _mailTemplateViewModelBuilder.BuildAsync(now, reportType, emailReport.TeamId == 0 ? null : emailReport.TeamId, forceCurrentPeriod: false, emailReport.Subject, translation, cancellationToken).ConfigureAwait(false);
				var mails = GenerateMailMessages(GetFromMailAddressFromSettings(), fromName, emailReport.Recipients, templateViewModel);
				mailsWithEmailReportAndStates.AddRange(mails.Select(mail => Tuple.Create(mail, emailReport, state, reportType)));
			}
		}

		return mailsWithEmailReportAndStates.ToArray();
	}


	/// <summary>
	/// Checks run in annual, monthly, weekly order, so one report can produce up to three mails in
	/// a single run.
	/// </summary>
	private MailReportType[] GetReportTypes(EmailReportState state, EmailReport emailReport, Tuple<Date, Date> activeTimeRange, DayOfWeek firstDayOfWeek)
	{
		var reportTypes = new List<MailReportType>();

		if (ShouldSendAnnualMail(state, emailReport.IsYearlySelected, activeTimeRange))
			reportTypes.Add(MailReportType.Annual);

		if (ShouldSendMonthlyMail(state, emailReport.IsMonthlySelected, activeTimeRange))
			reportTypes.Add(MailReportType.Monthly);

		if (ShouldSendWeeklyMail(state, emailReport.IsWeeklySelected, activeTimeRange, firstDayOfWeek))
			reportTypes.Add(MailReportType.Weekly);

		return reportTypes.ToArray();
	}


	/// <summary>
	/// Recipients are newline-separated, trimmed and stripped of blank lines. Mails go out at once,
	/// with no time-of-day, CanSend or state checks, and send failures propagate to the caller.
	/// </summary>
	public async Task SendMailAsync(DateTime currentDate, string recipients, int? teamId, bool forceCurrentPeriod, string subjectTemplate, CancellationToken cancellationToken, params MailReportType[] reportTypes)
	{
		var globalSettingsSnapshot = _globalAppSettings.GetSnapshot();
		var fromDisplayName = globalSettingsSnapshot.GetEmailFromDisplayName();

		var translation = await _translationCache.GetTranslationAsync(false, cancellationToken: cancellationToken).ConfigureAwait(false);

		foreach (var reportType in reportTypes)
		{
			var templateViewModel = await _mailTemplateViewModelBuilder.BuildAsync(currentDate, reportType, teamId, forceCurrentPeriod, subjectTemplate, translation, cancellationToken).ConfigureAwait(false);
			var mails = GenerateMailMessages(GetFromMailAddressFromSettings(), fromDisplayName, recipients.Split("\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), templateViewModel);

			foreach (var mail in mails)
			{
				await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
			}
		}
	}


	/// <summary>
	/// Builds a test template with the server URL and a translated subject, then sends to the same
	/// newline-separated recipient format as SendMailAsync.
	/// </summary>
	public async Task SendTestMailAsync(string recipients, CancellationToken cancellationToken)
	{
		var translation = await _translationCache.GetTranslationAsync(false, cancellationToken: cancellationToken).ConfigureAwait(false);

		var templateViewModel = new MailTestTemplateViewModel
		{
			ServerUrl = _mailUrlBuilder.GetServerUrl(),
			Subject = translation.Mapper.GetValueOrDefault("emailMessage.testEmailSubject"),
			Translation = translation
		};

		var mails = GenerateMailMessages(GetFromMailAddressFromSettings(), _globalAppSettings.GetSnapshot().GetEmailFromDisplayName(), recipients.Split("\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), templateViewModel);

		foreach (var mail in mails)
		{
			await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
		}
	}


	/// <summary>
	/// Uses template type 0, and with no URL type given the URL uses that same type.
	/// </summary>
	public async Task SendActivationMailAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken)
	{
		await SendPasswordSetMailAsync(userId, recipient, lockSecret, "ManicTime Server - Complete user registration", 0, cancellationToken).ConfigureAwait(false);
	}


	/// <summary>
	/// Passes default for the user id, which becomes null, so no mail error is recorded on any
	/// user.
	/// </summary>
	public async Task SendPasswordResetMailForForgottenPasswordAsync(string recipient, string passwordResetSecret, CancellationToken cancellationToken)
	{
			await SendPasswordSetMailAsync(default, recipient, passwordResetSecret, "ManicTime Server - Password reset", 1, cancellationToken).ConfigureAwait(false);
	}


	/// <summary>
	/// Uses template type 1 but overrides the URL type with 0, so the link differs from the
	/// forgotten-password variant.
	/// </summary>
	public async Task SendPasswordResetMailForLockedUserAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken)
	{
			await SendPasswordSetMailAsync(userId, recipient, lockSecret, "ManicTime Server - Password reset", 1, cancellationToken, 0).ConfigureAwait(false);
	}


	/// <summary>
	/// When passwordSetUrlType is null the URL type falls back to passwordSetMailTemplateType.
	/// Unlike report mails, no logo attachment is added.
	/// </summary>
	private async Task SendPasswordSetMailAsync(int? userId, string recipient, string secret, string subject, int passwordSetMailTemplateType, CancellationToken cancellationToken, int? passwordSetUrlType = default)
	{
		var activationMailViewModel = new MailSetPasswordTemplateViewModel
		{
			SetPasswordUrl = _mailUrlBuilder.GetSetPasswordUrl(secret, passwordSetUrlType ?? passwordSetMailTemplateType),
			Subject = subject,
			SetPasswordType = passwordSetMailTemplateType
		};

		var body = _viewRenderer.RenderViewToString(activationMailViewModel.TemplateName, activationMailViewModel);

		var mail = CreateMail(
			GetFromMailAddressFromSettings(),
			_globalAppSettings.GetSnapshot().GetEmailFromDisplayName(),
			new[] { recipient },
			activationMailViewModel.Subject,
			body,
			null
		);

		await SendActivationMailWithErrorHandlingAsync(userId, mail, cancellationToken).ConfigureAwait(false);
	}


	/// <summary>
	/// A successful send clears the user's mail error by passing null. A failure stores the mail
	/// subject as the error, and the exception is logged and swallowed, so callers never see it.
	/// </summary>
	private async Task SendActivationMailWithErrorHandlingAsync(int? userId, Mail mail, CancellationToken cancellationToken)
	{
		try
		{
			await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
			if (userId != null)
			{
				await _userService.SetMailErrorAsync(userId.Value, null, cancellationToken).ConfigureAwait(false);
			}
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Error sending activation mail");
			if (userId != null)
			{
				await _userService.SetMailErrorAsync(userId.Value, mail.Subject, cancellationToken).ConfigureAwait(false);
			}
		}
	}


	/// <summary>
	/// Report types other than these three leave the state unchanged.
	/// </summary>
	private void SetMailReportSettingLastSavedDate(EmailReportState state, MailReportType mailReportType, DateTime time)
	{
		switch (mailReportType)
		{
			case MailReportType.Weekly:
				state.WeeklyLastSent = time;
				break;

			case MailReportType.Monthly:
				state.MonthlyLastSent = time;
				break;

			case MailReportType.Annual:
				state.YearlyLastSent = time;
				break;
		}
	}
}
