/*
 * Holds mutable settings for scheduled email reports and the mail server, each with a copy
 * constructor. It also converts one report between this flat form and the stored pair of an
 * EmailReport definition plus an EmailReportState that carries the last-sent times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Settings;

public class ServerMailReportSettings
{
	public DateTime? MonthlyLastSend { get; set; }
	public DateTime? WeeklyLastSend { get; set; }
	public DateTime? AnnualLastSend { get; set; }
	public bool IsWeeklySelected { get; set; }
	public bool IsMonthlySelected { get; set; }
	public bool IsAnnualSelected { get; set; }
	public string Recipients { get; set; }
	public int TeamId { get; set; }
	public string Id { get; set; }
	public string SubjectTemplate { get; set; }
	public string TeamSubjectTemplate { get; set; }
	public string EveryoneSubjectTemplate { get; set; }
	public TimeSpan? StartTime { get; set; }

	/// <summary>
	/// A new report starts with all three periods selected and no recipients.
	/// </summary>
	public ServerMailReportSettings()
	{
		Recipients = "";
		IsMonthlySelected = true;
		IsWeeklySelected = true;
		IsAnnualSelected = true;
	}

	/// <summary>
	/// Copies each field from origRuleSettings. The argument must not be null.
	/// </summary>
	public ServerMailReportSettings(ServerMailReportSettings origRuleSettings)
	{
		MonthlyLastSend = origRuleSettings.MonthlyLastSend;
		WeeklyLastSend = origRuleSettings.WeeklyLastSend;
		AnnualLastSend = origRuleSettings.AnnualLastSend;

		IsWeeklySelected = origRuleSettings.IsWeeklySelected;
		IsMonthlySelected = origRuleSettings.IsMonthlySelected;
		IsAnnualSelected = origRuleSettings.IsAnnualSelected;

		Recipients = origRuleSettings.Recipients;
		TeamId = origRuleSettings.TeamId;
		Id = origRuleSettings.Id;
		SubjectTemplate = origRuleSettings.SubjectTemplate;
		TeamSubjectTemplate = origRuleSettings.TeamSubjectTemplate;
		EveryoneSubjectTemplate = origRuleSettings.EveryoneSubjectTemplate;
		StartTime = origRuleSettings.StartTime;
	}
}

/// <summary>
/// SMTP connection details and the list of report definitions, edited as a single object.
/// </summary>
public class ServerMailingSettings
{
	public bool MailingEnabled { get; set; }
	public string ServerUrl { get; set; }
	public string FromMail { get; set; }
	public string FromMailAddress { get; set; }
	public int PredefinedSmtpProviderId { get; set; }
	public int? Port { get; set; }
	public string HostName { get; set; }
	public bool SslEnabled { get; set; }
	public bool AuthEnabled { get; set; }
	public string Username { get; set; }
	public string Password { get; set; }
	public TimeSpan StartTime { get; set; }
	public List<ServerMailReportSettings> MailReports { get; set; }

	/// <summary>
	/// Strings start empty rather than null. The default send time is 00:30, and the provider
	/// defaults to the custom entry.
	/// </summary>
	public ServerMailingSettings()
	{
		FromMail = "";
		FromMailAddress = "";
		HostName = "";
		Username = "";
		Password = "";
		PredefinedSmtpProviderId = PredefinedSmtpProviderDic.Custom;
		StartTime = new TimeSpan(0, 30, 0);
		MailReports = new List<ServerMailReportSettings>();
	}
	/// <summary>
	/// MailReports is rebuilt by copying each report, so edits to the copy's reports leave the
	/// original unchanged. origSettings and its MailReports list must not be null.
	/// </summary>
	public ServerMailingSettings(ServerMailingSettings origSettings)
	{
		MailingEnabled = origSettings.MailingEnabled;
		ServerUrl = origSettings.ServerUrl;
		FromMail = origSettings.FromMail;
		FromMailAddress = origSettings.FromMailAddress;
		PredefinedSmtpProviderId = origSettings.PredefinedSmtpProviderId;
		Port = origSettings.Port;
		HostName = origSettings.HostName;
		SslEnabled = origSettings.SslEnabled;
		AuthEnabled = origSettings.AuthEnabled;
		Username = origSettings.Username;
		Password = origSettings.Password;
		StartTime = origSettings.StartTime;
		MailReports = origSettings.MailReports.Select(a => new ServerMailReportSettings(a)).ToList();
	}
}

public static class MailReportSettingsHelper
{
	/// <summary>
	/// Returns null if either argument is null. Recipients are joined with "\n", and a null TeamId
	/// becomes 0. The team and everyone subject templates are left unset.
	/// </summary>
	public static ServerMailReportSettings ToServerMailReportSettings(this EmailReport report, EmailReportState reportState)
	{
		if (report == null || reportState == null)
		{
			return null;
		}

		return new ServerMailReportSettings()
		{
			WeeklyLastSend = reportState.WeeklyLastSent,
			MonthlyLastSend = reportState.MonthlyLastSent,
			AnnualLastSend = reportState.YearlyLastSent,
			IsWeeklySelected = report.IsWeeklySelected,
			IsMonthlySelected = report.IsMonthlySelected,
			IsAnnualSelected = report.IsYearlySelected,
			Recipients = string.Join("\n", report.Recipients),
			TeamId = report.TeamId.GetValueOrDefault(),
			Id = report.Id,
			SubjectTemplate = report.Subject,
			StartTime = report.TimeOfDay,
		};
	}

	/// <summary>
	/// Inverse of ToServerMailReportSettings, with no null check on reportSettings. Splitting on
	/// "\n" turns "" into one empty recipient, and a null StartTime becomes 00:00. A TeamId of 0 is
	/// saved as 0, not null.
	/// </summary>
	public static (EmailReport report, EmailReportState state) ToSaveFormat(ServerMailReportSettings reportSettings)
	{
		var report = new EmailReport()
		{
			IsWeeklySelected = reportSettings.IsWeeklySelected,
			IsMonthlySelected = reportSettings.IsMonthlySelected,
			IsYearlySelected = reportSettings.IsAnnualSelected,
			Recipients = reportSettings.Recipients.Split("\n"),
			TeamId = reportSettings.TeamId,
			Id = reportSettings.Id,
			Subject = reportSettings.SubjectTemplate,
			TimeOfDay = reportSettings.StartTime.GetValueOrDefault()
		};
		
		// The state record carries the same Id as the report, which links the pair.
		var state = new EmailReportState()
		{
			Id = reportSettings.Id,
			MonthlyLastSent = reportSettings.MonthlyLastSend,
			WeeklyLastSent = reportSettings.WeeklyLastSend,
			YearlyLastSent = reportSettings.AnnualLastSend,
		};

		return (report, state);
	}
}
