/*
 * Builds the view model for a periodic report email that compares the current period with the
 * previous one. BuildAsync gets both periods from MailPeriod and loads a dashboard summary for
 * each through GetDashboardViewModelAsync. It passes both summaries to the table builders, which
 * fill current, previous and trend cells and link each cell back to the matching web analytics
 * page. Which optional tables appear depends on whether more than one user is counted and on the
 * work-time settings, and the tables are then sorted by their Order value. Top applications and
 * documents, tags and categories for the current period are added as groups. The optional team id
 * scopes the links, the subject, the subtitle and the group queries.
 */
using System.Globalization;
using System.Web;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>
/// One instance is bound to a single report type, optional team and subject template, while
/// BuildAsync takes the date, so the same builder can produce mails for different dates of that one
/// kind.
/// </summary>
public class MailTemplateViewModelBuilderInstance
{
    private readonly TopGroupsReportService _topGroupsReportService;
    private readonly AnalyticsService _analyticsService;
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly TeamDatabase _teamDatabase;
    private readonly TagReports _tagReports;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly Translation _translation;
    private readonly MailReportType _reportType;
    /// <summary>
    /// Null and 0 are both treated as "no team" everywhere this field is read: subtitle, subject,
    /// links and queries.
    /// </summary>
    private readonly int? _teamId;
    /// <summary>
    /// May contain the placeholders [team] and [range], which GetSubjectAsync and GetTitle replace.
    /// </summary>
    private readonly string _subjectTemplate;
    private readonly DayWorkSummaryReader _dayWorkSummaryReader;
    private readonly IUserDatabase _userDatabase;

    /// <summary>
    /// Month-day-year without leading zeros on month or day. It is used for the from, to and
    /// dayDate values in links, and for the string dates handed to the categories query.
    /// </summary>
    private readonly string _dateFormat = "M-d-yyyy";

    public MailTemplateViewModelBuilderInstance(
        TopGroupsReportService topGroupsReportService,
        AnalyticsService analyticsService,
        RangeServiceProvider rangeServiceProvider,
        TeamDatabase teamDatabase,
        TagReports tagReports,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        Translation translation,
        MailReportType reportType,
        int? teamId,
        string subjectTemplate,
        DayWorkSummaryReader dayWorkSummaryReader,
        IUserDatabase userDatabase)
    {
        _topGroupsReportService = topGroupsReportService;
        _analyticsService = analyticsService;
        _rangeServiceProvider = rangeServiceProvider;
        _teamDatabase = teamDatabase;
        _tagReports = tagReports;
        _appSettingsSnapshot = appSettingsSnapshot;
        _translation = translation;
        _reportType = reportType;
        _teamId = teamId;
        _subjectTemplate = subjectTemplate;
        _dayWorkSummaryReader = dayWorkSummaryReader;
        _userDatabase = userDatabase;
    }

    /// <summary>
    /// currentDate anchors the period and forceCurrentPeriod is passed straight to MailPeriod. A
    /// report type other than annual, monthly or weekly makes this throw ArgumentException, raised
    /// in GetTitle while the subject is built.
    /// </summary>
    public async Task<MailTemplateViewModel> BuildAsync(DateTime currentDate, bool forceCurrentPeriod, CancellationToken cancellationToken)
    {
        // One range service is created per build and shared by both dashboard loads.
        RangeService rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);
        MailPeriod mailPeriod = new MailPeriod(_reportType, currentDate, _appSettingsSnapshot.GetGeneralFirstDayOfWeek(), forceCurrentPeriod);

        // The current and previous dashboards are loaded one after the other. Every table reads
        // both, and most rows treat a null PercentWorkdaysWorked on a side as "no data" for that
        // side.
        DashboardViewModel currDashbrd = await GetDashboardViewModelAsync(mailPeriod.Current, rangeService, cancellationToken).ConfigureAwait(false);
        DashboardViewModel prevDashbrd = await GetDashboardViewModelAsync(mailPeriod.Previous, rangeService, cancellationToken).ConfigureAwait(false);
        // Either period counts, so a team that dropped to one user this period still gets per-user
        // details and the top achievers table if it had several users before.
        bool multipleUsers = currDashbrd.NoOfAllUsers > 1 || prevDashbrd.NoOfAllUsers > 1;

        string serverUrl = _appSettingsSnapshot.GetActualServerUrl();


        // Title and Subject get the same text from two separate calls; with a team set, each call
        // reads the team name from the database again.
        MailTemplateViewModel model = new MailTemplateViewModel
        {
            ServerUrl = serverUrl,
            DashboardUrl = GetDashboardUrl(mailPeriod.Current, serverUrl),
            Title = await GetSubjectAsync(mailPeriod, cancellationToken).ConfigureAwait(false),
            Subject = await GetSubjectAsync(mailPeriod, cancellationToken).ConfigureAwait(false),
            WeekendDays = currDashbrd.WeekendDays.Length,
            WorkFreeDays = currDashbrd.WorkFreeDays.Length,
            WorkTotalDays = currDashbrd.WorkTotalDays.Length,
            Period = GetPeriodName(mailPeriod),
            Translation = _translation,
        };
        
        // Team id 0 is skipped here just like null, so no subtitle is set without a real team.
        if (_teamId != null && _teamId != 0)
        {
            model.Subtitle = await GetSubtitleAsync(_teamId.Value, cancellationToken).ConfigureAwait(false);
        }

        // These three tables are always included, whatever the settings or user count.
        List<MailTemplateTableViewModel> tables =
        [
            GetAttendanceDetailsTable(mailPeriod, currDashbrd, prevDashbrd),
            GetWorktimeDetailsTable(mailPeriod, currDashbrd, prevDashbrd),
            GetAverageWorkdayTable(mailPeriod, currDashbrd, prevDashbrd),
        ];
        // The top achievers table compares people, so it only appears when more than one user is
        // counted in either period.
        if (multipleUsers)
        {
            tables.Add(GetTopAchieversTable(mailPeriod, currDashbrd, prevDashbrd));
        }
        
        // The alerts table is added when either setting is on; inside it, each row is gated by its
        // own setting, so it never ends up empty.
        if (_appSettingsSnapshot.GetWorkTimeRequiredPresence().Enabled || _appSettingsSnapshot.GetWorkTimeExpectedWorkHours().Enabled)
        {
            tables.Add(GetWorktimeAlertsTable(mailPeriod, currDashbrd, prevDashbrd, multipleUsers));
        }

        // Tables are added out of display order (alerts, Order 3, is appended last). The stable
        // sort places it between work time (2) and averages (4), so a new table needs an Order
        // value to land where intended.
        model.Tables = tables.OrderBy(a => a.Order).ToArray();

        // All three groups cover the current period only and have no previous-period comparison.
        model.Groups = new[]
        {
            new MailTemplateGroupViewModel
            {
                // Applications and documents share one top-10 list. This call takes Date values,
                // while the categories call below takes strings in _dateFormat.
                Url = GetApplicationsUrl(mailPeriod.Current, serverUrl),
                Name = _translation.Mapper.GetValueOrDefault("groups.tracked.title"),
                Items = await GetTopGroupsAsync([ReportGroupType.Application, ReportGroupType.Document], new Date(mailPeriod.Current.Item1), new Date(mailPeriod.Current.Item2), null, 10, null, null, cancellationToken).ConfigureAwait(false),
            },
            new MailTemplateGroupViewModel
            {
                Url = GetTagsUrl(mailPeriod.Current, serverUrl),
                Name = _translation.Mapper.GetValueOrDefault("ManicTime/Tags"),
                Items = await GetTopTagsAsync(mailPeriod.Current, cancellationToken).ConfigureAwait(false),
            },
            new MailTemplateGroupViewModel
            {
                Url = GetCategoriesUrl(mailPeriod.Current, serverUrl),
                Name = _translation.Mapper.GetValueOrDefault("groups.categories.title"),
                Items = await GetTopCategoriesAsync(mailPeriod.Current.Item1.ToString(_dateFormat), mailPeriod.Current.Item2.ToString(_dateFormat), null, 10, null, null, cancellationToken).ConfigureAwait(false),
            }
        };

        return model;
    }

    /// <summary>
    /// Always prints exactly precision decimals with the given separator. For example, 12.345 with
    /// precision 1 and ',' gives "12,3", and with includePlusSign and suffix "%" it gives "+12,3%".
    /// Negative values keep their own minus sign, zero gets no plus sign, and null returns null.
    /// </summary>
    private string? FormatDouble(double? number, string decimalSeparator, bool includePlusSign = false, string? suffix = null, int precision = 1)
    {
        if (!number.HasValue)
            return null;
        
        // Only the decimal separator is overridden; the other members keep the defaults of a new
        // NumberFormatInfo, including '-' for negatives.
        var format = new System.Globalization.NumberFormatInfo()
        {
            NumberDecimalSeparator = decimalSeparator
        };
        string value = number.Value.ToString("0." + new string('0', precision), format);
        if (includePlusSign && number.Value > 0) value = "+" + value;
        if (!string.IsNullOrEmpty(suffix)) value += suffix;
        return value;
    }

    /// <summary>
    /// Has two output forms. decimalTime selects hours with two decimals, unless canBeSimplified is
    /// set, which forces H:MM; callers set canBeSimplified for averages and their differences. Null
    /// returns null.
    /// </summary>
    private string? FormatDuration(long? seconds, string decimalSeparator, bool decimalTime, bool includePlusSign = false, bool canBeSimplified = false)
    {
        if (!seconds.HasValue)
            return null;

        TimeSpan duration = TimeSpan.FromSeconds(seconds.Value);

        if (decimalTime && !canBeSimplified)
        {
            // Example: 5400 s gives "1.50h", or "+1.50h" with includePlusSign, and -5400 s gives
            // "-1.50h" because the sign comes from the number itself.
            return FormatDouble(duration.TotalHours, decimalSeparator, includePlusSign, "h", 2);
        }


        // Hours and minutes are taken as absolute values so a negative span doesn't print as
        // "-1:-30"; the sign comes back only through includePlusSign. So -5400 s gives "1:30"
        // alone or "-1:30" with the flag. Hours are total hours, so 90000 s gives "25:00". Seconds
        // are truncated: 119 s gives "0:01".
        int absMinute = Math.Abs(duration.Minutes);
        string value = $"{Math.Abs((int)duration.TotalHours)}:{absMinute.ToString("D2")}";

        if (includePlusSign)
        {
            // Zero stays unsigned even when a sign is requested, so a zero trend prints "0:00".
            value = seconds.Value > 0 ? "+" + value : (seconds.Value < 0 ? "-" + value : value);
        }

        return value;
    }

    /// <summary>
    /// Turns seconds since midnight into a clock time. Every caller passes the 24-hour display flag
    /// as decimalTime, so true gives "hh:mm" (30600 s gives "08:30") and false gives invariant
    /// 12-hour text ("8:30 AM"). Both forms show only the time of day, so values of 24 hours or
    /// more wrap around. Null returns null.
    /// </summary>
    private string? FormatTime(long? seconds, bool decimalTime)
    {
        if (!seconds.HasValue)
            return null;

        TimeSpan time = TimeSpan.FromSeconds(seconds.Value);

        if (decimalTime)
        {
            return time.ToString(@"hh\:mm");
        }

        return new DateTime(time.Ticks).ToString("h:mm tt", CultureInfo.InvariantCulture.DateTimeFormat);
    }
    
    /// <summary>
    /// Lists at most five users, most days first, as "Name (3d)", and folds the rest into one line
    /// with their count and day total. For example, seven users give five named lines plus "2
    /// &lt;otherUsers text&gt; (4d)" when the last two have 1 and 3 days. Users with equal counts
    /// keep their input order because the sort is stable, and empty input gives an empty array.
    /// </summary>
    private string[] FormatUserNoOfDays(UserNoOfDays[] userNoOfDays)
    {
        int maxNumberOfRows = 5;
	    
        UserNoOfDays[] sorted = userNoOfDays
            .OrderByDescending(g => g.NoOfDays)
            .ToArray();
	    
        var filtered = sorted.Take(maxNumberOfRows).Select(i => i.Name + " (" + FormatDays(i.NoOfDays, false, true) + ")").ToList();

        if (userNoOfDays.Length > maxNumberOfRows)
        {
            filtered.Add($"{sorted.Skip(maxNumberOfRows).Count()} {_translation.Mapper.GetValueOrDefault("emailMessage.otherUsers")} ({FormatDays(sorted.Skip(maxNumberOfRows).Sum(s => s.NoOfDays), false, true)})");
        }

        return filtered.ToArray();
    }

    /// <summary>
    /// Builds a hash-route link into the web app. Trailing slashes on the server URL are trimmed so
    /// exactly one '/' precedes '#'. from and to come from the range in _dateFormat, dayDate is the
    /// server's local today, groupBy is 2 on every link, and teamId is appended only for a real
    /// team.
    /// </summary>
    private string GetUrl(string subUrl, Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return serverUrl.TrimEnd('/') + "/#" + subUrl + "?groupBy=2" + "&from=" + range.Item1.ToString(_dateFormat) + "&to=" + range.Item2.ToString(_dateFormat) + "&dayDate=" + DateTime.Today.ToString(_dateFormat) + (_teamId == null || _teamId == 0 ? "" : $"&teamId={_teamId}");
    }

    /// <summary>
    /// The wrappers below differ only in their route. Each table passes the current range for
    /// Current links and the previous range for Previous links, so each cell opens its own period.
    /// </summary>
    private string GetAttendanceUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/attendance", range, serverUrl);
    }

    private string GetOvertimeUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/overtime", range, serverUrl);
    }

    private string GetStartEndUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/startEnd", range, serverUrl);
    }

    private string GetDashboardUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/dashboard", range, serverUrl);
    }

    private string GetUsageUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/usage", range, serverUrl);
    }

    private string GetCategoriesUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/groups/categories", range, serverUrl);
    }

    private string GetApplicationsUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/groups/applications", range, serverUrl);
    }

    private string GetTagsUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/drill-down-tags", range, serverUrl);
    }

    private string GetTotalHoursUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/totalHours", range, serverUrl);
    }

    /// <summary>
    /// shortForm uses "d" for both singular and plural; otherwise the translated "day" or "days"
    /// follows a space. Singular is chosen when the absolute value is 1, so -1 is singular too.
    /// Examples: 3 short with plus gives "+3d", -1 long gives "-1 day", and 0 gives "0 days" with
    /// no sign. Null returns null.
    /// </summary>
    private string? FormatDays(int? days, bool includePlusSign = false, bool shortForm = false)
    {
        string[] daysTranslation = shortForm 
            ? new[] { "d", "d" } 
            : new[] { " " + _translation.Mapper.GetValueOrDefault("day"), " " + _translation.Mapper.GetValueOrDefault("days") };
        
        if (!days.HasValue)
            return null;

        string result = Math.Abs(days.Value) == 1
            ? $"{days}{daysTranslation[0]}"
            : $"{days}{daysTranslation[1]}";
        if (includePlusSign && days.Value > 0) result = "+" + result;
        return result;
    }

    /// <summary>
    /// Only exactly 1 takes the singular label; 0 and every other count use the plural one.
    /// </summary>
    private string? FormatUser(int? users)
    {
        if (!users.HasValue)
            return null;

        if (users == 1)
        {
            return "1 " + _translation.Mapper.GetValueOrDefault("userLowercase");
        }

        return $"{users} " + _translation.Mapper.GetValueOrDefault("usersLowercase");
    }

    /// <summary>
    /// Unlike GetTitle, an unknown report type does not throw here; it falls back to the fixed
    /// English word "Period" in all three slots.
    /// </summary>
    private MailTemplatePeriodText GetPeriodName(MailPeriod period)
    {
        switch(period.ReportType)
        {
            case MailReportType.Annual:
                return new MailTemplatePeriodText
                {
                    InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisYear"),
                    ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisYear"),
                    PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousYear"),
                };
            case MailReportType.Monthly:
                return new MailTemplatePeriodText()
                {
                    InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisMonth"),
                    ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisMonth"),
                    PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousMonth"),
                };
            case MailReportType.Weekly:
                return new MailTemplatePeriodText
                {
                    InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisWeek"),
                    ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisWeek"),
                    PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousWeek"),
                };
            default:
                return new MailTemplatePeriodText
                {
                    InThisPeriod = "Period",
                    ThisPeriod = "Period",
                    PreviousPeriod = "Period",
                };
        }
    }
    
    /// <summary>
    /// Produces the translated team label, a colon and the team name. It is only called when a real
    /// team id is set.
    /// </summary>
    private async Task<string> GetSubtitleAsync(int teamId, CancellationToken cancellationToken)
    {
        return _translation.Mapper.GetValueOrDefault("links.team") + ": " + await GetTeamNameAsync(teamId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Nothing is cached, so one build with a team reads the team three times: once for the
    /// subtitle and once for each subject call.
    /// </summary>
    private async Task<string> GetTeamNameAsync(int teamId, CancellationToken cancellationToken)
    {
        Team team = await  _teamDatabase.GetAsync(teamId, cancellationToken).ConfigureAwait(false);
        return team.Name;
    }

    

    /// <summary>
    /// When a team is set, [team] is substituted first and then GetTitle fills [range]. Without a
    /// team the [team] placeholder is left untouched.
    /// </summary>
    private async Task<string> GetSubjectAsync(MailPeriod period, CancellationToken cancellationToken)
    {
        var title = _teamId == null || _teamId == 0 
            ? GetTitle(period, _subjectTemplate, false) 
            : GetTitle(period, _subjectTemplate.Replace("[team]", await GetTeamNameAsync(_teamId.Value, cancellationToken).ConfigureAwait(false)), false);

        // The result is capped at 512 characters; shorter text is returned whole.
        return title[..Math.Min(title.Length, 512)];
    }

    /// <summary>
    /// Fills [range] in the template from the current period. newLine is false at every call in
    /// this class; true would put an HTML line break between the week label and its dates.
    /// </summary>
    private string GetTitle(MailPeriod period, string template, bool newLine)
    {
        // Range
        string range;
        switch (period.ReportType)
        {
            case MailReportType.Annual:
                // Produces the translated lowercase "year" label followed by the four-digit year
                // of the period start.
                range = $"{_translation.Mapper.GetValueOrDefault("yearLowercase")} {period.Current.Item1.Year}";
                break;
            case MailReportType.Monthly:
                // The month name uses the invariant culture, so it stays English whatever
                // translation is active.
                range = $"{period.Current.Item1.ToString("MMMM", CultureInfo.InvariantCulture)}, {period.Current.Item1.Date.Year}";
                break;
            case MailReportType.Weekly:
                string dateFormat = @"ddd, MMM dd, yyyy";
                // Both ends use "ddd, MMM dd, yyyy" in the invariant culture, joined by " - ",
                // with the translated week label in front.
                range = $"{_translation.Mapper.GetValueOrDefault("weekLowercase")}{(newLine ? "<br/>" : " ")}{period.Current.Item1.ToString(dateFormat, CultureInfo.InvariantCulture)} - {period.Current.Item2.ToString(dateFormat, CultureInfo.InvariantCulture)}";
                break;
            default:
                // This is what makes BuildAsync fail for unsupported report types, since the
                // subject is always built.
                throw new ArgumentException("Mail type not recognized.");
        }

        return template.Replace("[range]", range);
    }

    /// <summary>
    /// A null result from the service becomes an empty array, so the group renders with no items
    /// instead of failing. Each item receives the display decimal separator.
    /// </summary>
    private async Task<MailTemplateGroupItemViewModel[]> GetTopCategoriesAsync(string? from, string? to, string[]? userIds, int maxResultCount, string? daysOfWeek, string? hoursOfDay, CancellationToken cancellationToken)
    {
        GroupReportViewModel[]? categories = await _topGroupsReportService.GetCategoriesReportAsync(from, to, _teamId, userIds, maxResultCount, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
        return categories == null ? Array.Empty<MailTemplateGroupItemViewModel>() : categories.Select(a => new MailTemplateGroupItemViewModel(a, _appSettingsSnapshot.GetDisplayDecimalSeparator())).ToArray();
    }

    /// <summary>
    /// The day and hour filter strings are parsed through AnalyticsService before the query.
    /// BuildAsync passes null for both filters and for userIds, and 10 as the limit.
    /// </summary>
    private async Task<MailTemplateGroupItemViewModel[]> GetTopGroupsAsync(ReportGroupType[] types, Date from, Date to, string[]? userIds, int maxResultCount, string? daysOfWeek, string? hoursOfDay, CancellationToken cancellationToken)
    {
        GroupReportViewModel[]? groups = await _topGroupsReportService.GetReportAsync(types, _teamId, userIds, from, to, AnalyticsService.ParseDaysOfWeek(daysOfWeek), AnalyticsService.ParseHoursOfDay(hoursOfDay), 0, maxResultCount, cancellationToken).ConfigureAwait(false);
        return groups == null ? Array.Empty<MailTemplateGroupItemViewModel>() : groups.Select(a => new MailTemplateGroupItemViewModel(a, _appSettingsSnapshot.GetDisplayDecimalSeparator())).ToArray();
    }

    /// <summary>
    /// Builds one dashboard for the given range. It reads the work-time settings, loads per-day
    /// work summaries grouped by user id, re-keys them by user object and passes everything to
    /// DashboardViewModel.CreateFromResult.
    /// </summary>
    private async Task<DashboardViewModel> GetDashboardViewModelAsync(Tuple<DateTime, DateTime> range, RangeService rangeService, CancellationToken cancellationToken)
    {
        RequiredPresenceSettings requiredPresence = _appSettingsSnapshot.GetWorkTimeRequiredPresence();
        ExpectedWorkHoursSettings expectedWorkHours = _appSettingsSnapshot.GetWorkTimeExpectedWorkHours();
        DayStartShift dayStartShift = _appSettingsSnapshot.GetDayStartShift();
        // Per-user expected presence is passed alongside the global settings, so users with their
        // own work time can be measured against it.
        var requiredPresenceByUser = CustomWorkTimeSettingsHelper.GetExpectedPresenceByUser(_appSettingsSnapshot); 
        
        // Keyed by UserId, and ToDictionary throws if two users share an id.
        var allUsers = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.UserId);
        // The range is reduced to whole dates. The filter drops summaries whose owner is not in
        // allUsers, because the lookup below indexes allUsers by every result key.
        DayWorkSummaryQuery<int> query = DayWorkSummaryQuery.GroupByUser(DateOnly.FromDateTime(range.Item1.Date), DateOnly.FromDateTime(range.Item2.Date), true) with
        {
            Filter = a => allUsers.ContainsKey(a.OwnerId)
        };
        Dictionary<int, DayWorkSummary[]> getAllResult = await _dayWorkSummaryReader.GetAsync(query, cancellationToken).ConfigureAwait(false);
        // Re-keys the per-day summaries by user object, which is the form CreateFromResult takes.
        Dictionary<ServerUser, DayWorkSummary[]> getAllResultDictionary = getAllResult.ToDictionary(a => allUsers[a.Key], a => a.Value);
        Date from = range.Item1.ToDate();
        Date to = range.Item2.ToDate();

        // Expected hours are passed only when that setting is enabled, otherwise null. Required
        // presence start and end become seconds adjusted by the day start shift, so they match the
        // shifted day boundaries used for the summaries.
        return DashboardViewModel.CreateFromResult(from, to, 
            getAllResultDictionary, expectedWorkHours.Enabled ? expectedWorkHours.Hours : null, 
            requiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift),
            requiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift),
            dayStartShift, rangeService, requiredPresenceByUser);
    }

    /// <summary>
    /// Rolls tag combinations up to their first single tag and returns the ten largest with
    /// duration and share of the total.
    /// </summary>
    private async Task<MailTemplateGroupItemViewModel[]> GetTopTagsAsync(Tuple<DateTime, DateTime> dateRange, CancellationToken cancellationToken)
    {
        // Monthly reports total by week; weekly, annual and any other type total by day.
        TagReportTotalBy totalByType = _reportType == MailReportType.Weekly ? TagReportTotalBy.Day : (_reportType == MailReportType.Monthly ? TagReportTotalBy.Week : TagReportTotalBy.Day);
        CommonReportQuery reportQuery = await _analyticsService.CreateReportQueryAsync(ReportGroupType.Tag, _teamId, null, cancellationToken, false).ConfigureAwait(false);
        TagReportResult reportResult = await _tagReports.GetAsync(new GetTagsQuery(dateRange.Item1.ToDate(), dateRange.Item2.ToDate(), null, null, null, totalByType, null, reportQuery), cancellationToken).ConfigureAwait(false);

        // No rows means no tags and an empty group, which also avoids dividing by a total taken
        // from no rows.
        if (reportResult.Rows.Length == 0) {return Array.Empty<MailTemplateGroupItemViewModel>();}
        
        // The total is the sum of each row's first total column, the same column each row's
        // Duration uses below, so the shares are measured against one base.
        long total = reportResult.TotalSeconds.Sum(a => a[0]);
        // Rows are grouped case-insensitively on their first tag, and the group key is the
        // spelling met first. For example, rows "Work" 3600 s, "work" 1800 s and "Home" 2400 s
        // give "Work" 5400 s and "Home" 2400 s out of a total of 7800 s.
        return reportResult.Rows.Select((ActivityReportCommonGroupList a, int c) => new
        {
            TopTag = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(a.Key)[0],
            Duration = reportResult.TotalSeconds[c][0]
        }).GroupBy(a => a.TopTag, StringComparer.OrdinalIgnoreCase).OrderByDescending(a => a.Sum(a => a.Duration)).Select(a =>
        {
            long duration = a.Sum(a => a.Duration);
            return new MailTemplateGroupItemViewModel
            {
                DisplayName = a.Key,
                Percentage = Convert.ToInt32((double)duration / (double)total * 100.0),
                DisplayValue = FormatDuration(duration, _appSettingsSnapshot.GetDisplayDecimalSeparator(), _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.HoursDecimal)
            };
        }).Take(10).ToArray();
    }
    /* END => DATA METHODS */

    /* START => TABLE METHODS */
    private MailTemplateTableViewModel GetAttendanceDetailsTable(MailPeriod dateRangeInfo, DashboardViewModel currDashbrd, DashboardViewModel prevDashbrd)
    {
        // Settings are read again here rather than passed in, so every table shares the same
        // snapshot values.
        string serverUrl = _appSettingsSnapshot.GetActualServerUrl();
        string decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();

        MailTemplateTableViewModel table = new MailTemplateTableViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("attendance.title"),
            TitleUrl = GetAttendanceUrl(dateRangeInfo.Current, serverUrl),
            Period = GetPeriodName(dateRangeInfo),
            Order = 1
        };

        // Every cell in this table except the percentage row is hidden when PercentWorkdaysWorked
        // is null on that side.
        table.Rows = new[]
        {
            new MailTemplateTableRowViewModel
            {
                // The trend is a difference in percentage points, not a relative change. For
                // example, 85.0 now against 90.0 before gives "-5.0%" with TrendOk false.
                Title = _translation.Mapper.GetValueOrDefault("attendance.userAttendance"),
                Current = FormatDouble(currDashbrd.PercentWorkdaysWorked, decimalSeparator, false, "%"),
                CurrentUrl = GetAttendanceUrl(dateRangeInfo.Current, serverUrl),
                Previous = FormatDouble(prevDashbrd.PercentWorkdaysWorked, decimalSeparator, false, "%"),
                PreviousUrl = GetAttendanceUrl(dateRangeInfo.Previous, serverUrl),
                Trend = FormatDouble(
                    currDashbrd.PercentWorkdaysWorked == null || prevDashbrd.PercentWorkdaysWorked == null 
                        ? null 
                        : currDashbrd.PercentWorkdaysWorked.Value - prevDashbrd.PercentWorkdaysWorked.Value
                    , decimalSeparator, true, "%"),
                TrendOk = currDashbrd.PercentWorkdaysWorked - prevDashbrd.PercentWorkdaysWorked >= 0
                    
            },
            new MailTemplateTableRowViewModel
            {
                Title = _translation.Mapper.GetValueOrDefault("attendance.totalWorkdays"),
                Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfWorkDaysWorked, false, true),
                CurrentUrl = GetAttendanceUrl(dateRangeInfo.Current, serverUrl),
                Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(prevDashbrd.NoOfWorkDaysWorked, false, true),
                PreviousUrl = GetAttendanceUrl(dateRangeInfo.Previous, serverUrl),
                Trend = currDashbrd.PercentWorkdaysWorked == null || prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfWorkDaysWorked - prevDashbrd.NoOfWorkDaysWorked, true, true),
                TrendOk = currDashbrd.NoOfWorkDaysWorked - prevDashbrd.NoOfWorkDaysWorked >= 0
            },
            new MailTemplateTableRowViewModel
            {
                Title = _translation.Mapper.GetValueOrDefault("attendance.absentWorkdays"),
                Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfWorkDaysNotWorked, false, true),
                CurrentUrl = GetAttendanceUrl(dateRangeInfo.Current, serverUrl),
                Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(prevDashbrd.NoOfWorkDaysNotWorked, false, true),
                PreviousUrl = GetAttendanceUrl(dateRangeInfo.Previous, serverUrl),
                Trend = currDashbrd.PercentWorkdaysWorked == null || prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfWorkDaysNotWorked - prevDashbrd.NoOfWorkDaysNotWorked, true, true),
                TrendOk = currDashbrd.NoOfWorkDaysNotWorked - prevDashbrd.NoOfWorkDaysNotWorked <= 0
            },
        };

        return table;
    }

    /// <summary>
    /// Work-time table (Order 2). The total-hours row is always present, and three more rows appear
    /// when expected work hours are enabled; rows are sorted by their own Order.
    /// </summary>
    private MailTemplateTableViewModel GetWorktimeDetailsTable(MailPeriod dateRangeInfo, DashboardViewModel currDashbrd, DashboardViewModel prevDashbrd)
    {
        string serverUrl = _appSettingsSnapshot.GetActualServerUrl();
        string decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
        bool decimalTime = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.HoursDecimal;
        List<MailTemplateTableRowViewModel> rows = [];
        
        // This row has Order 2, so when the expected-hours rows are added it ends up third, after
        // overtime % (0) and total overtime (1) and before expected hours (3).
        rows.Add(new MailTemplateTableRowViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("emailMessage.totalWorkHours"),
            Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(currDashbrd.ActualWorkTime, decimalSeparator, decimalTime),
            CurrentUrl = GetTotalHoursUrl(dateRangeInfo.Current, serverUrl),
            Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(prevDashbrd.ActualWorkTime, decimalSeparator, decimalTime),
            PreviousUrl = GetTotalHoursUrl(dateRangeInfo.Previous, serverUrl),
            Trend = FormatDuration(currDashbrd.PercentWorkdaysWorked == null || prevDashbrd.PercentWorkdaysWorked == null ? null : currDashbrd.ActualWorkTime - prevDashbrd.ActualWorkTime, decimalSeparator, decimalTime, true),
            TrendOk = (currDashbrd.ActualWorkTime - prevDashbrd.ActualWorkTime >= 0),
            Order = 2
        });

        // These rows compare against expected hours, so they only make sense when that setting is
        // enabled.
        if (_appSettingsSnapshot.GetWorkTimeExpectedWorkHours().Enabled)
        {
            rows.AddRange(new []
            {
                new MailTemplateTableRowViewModel
                {
                    // PercentHoursWorked is shifted by 100 so it reads as overtime. For example,
                    // 110 becomes "+10.0%" and 95 becomes "-5.0%". The trend is the plain
                    // difference between the two percentages.
                    Title = _translation.Mapper.GetValueOrDefault("overtime.title") + " %",
                    Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDouble(currDashbrd.PercentHoursWorked - 100, decimalSeparator, true, "%"),
                    CurrentUrl = GetOvertimeUrl(dateRangeInfo.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDouble(prevDashbrd.PercentHoursWorked - 100, decimalSeparator, true, "%"),
                    PreviousUrl = GetOvertimeUrl(dateRangeInfo.Previous, serverUrl),
                    Trend = FormatDouble(currDashbrd.PercentWorkdaysWorked == null || prevDashbrd.PercentWorkdaysWorked == null ? null : currDashbrd.PercentHoursWorked - prevDashbrd.PercentHoursWorked, decimalSeparator, true, "%"),
                    TrendOk = (currDashbrd.PercentHoursWorked - prevDashbrd.PercentHoursWorked >= 0)
                    , Order = 0
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("overtime.totalOvertime"),
                    Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(currDashbrd.Overtime, decimalSeparator, decimalTime, true),
                    CurrentUrl = GetOvertimeUrl(dateRangeInfo.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(prevDashbrd.Overtime, decimalSeparator, decimalTime, true),
                    PreviousUrl = GetOvertimeUrl(dateRangeInfo.Previous, serverUrl),
                    Trend = FormatDuration(currDashbrd.PercentWorkdaysWorked == null || prevDashbrd.PercentWorkdaysWorked == null ? null : currDashbrd.Overtime - prevDashbrd.Overtime, decimalSeparator, decimalTime, true),
                    TrendOk = (currDashbrd.Overtime - prevDashbrd.Overtime >= 0),
                    Order = 1
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("emailMessage.expectedWorkHours"),
                    Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(currDashbrd.RequiredWorkTime, decimalSeparator, decimalTime),
                    CurrentUrl = GetOvertimeUrl(dateRangeInfo.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(prevDashbrd.RequiredWorkTime, decimalSeparator, decimalTime),
                    PreviousUrl = GetOvertimeUrl(dateRangeInfo.Previous, serverUrl),
                    Trend = FormatDuration(currDashbrd.PercentWorkdaysWorked == null || prevDashbrd.PercentWorkdaysWorked == null ? null : currDashbrd.RequiredWorkTime - prevDashbrd.RequiredWorkTime, decimalSeparator, decimalTime, true),
                    TrendOk =(currDashbrd.RequiredWorkTime - prevDashbrd.RequiredWorkTime >= 0),
                    Order = 3
                }
            });
        }
        
        // The table links to the overtime page, the same target as most of its rows.
        return new MailTemplateTableViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("dashboard.worktime"),
            TitleUrl = GetOvertimeUrl(dateRangeInfo.Current, serverUrl),
            Period = GetPeriodName(dateRangeInfo),
            Rows = rows.OrderBy(a => a.Order).ToArray(),
            Order = 2
        };
    }
    
    /// <summary>
    /// Alerts table (Order 3). It counts days below expected hours, late arrivals and early leaves,
    /// and adds per-user breakdowns when several users are counted.
    /// </summary>
    private MailTemplateTableViewModel GetWorktimeAlertsTable(MailPeriod dateRangeInfo, DashboardViewModel currDashbrd, DashboardViewModel prevDashbrd, bool multipleUsers)
    {
        var rows = new List<MailTemplateTableRowViewModel>();
        RequiredPresenceSettings requiredPresence = _appSettingsSnapshot.GetWorkTimeRequiredPresence();
        ExpectedWorkHoursSettings expectedWorkHours = _appSettingsSnapshot.GetWorkTimeExpectedWorkHours();
        DayStartShift dayStartShift = _appSettingsSnapshot.GetDayStartShift();
        string serverUrl = _appSettingsSnapshot.GetActualServerUrl();
        string decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
        bool decimalTime = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.HoursDecimal;
        bool hour24 = _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.Hour24;

        if (expectedWorkHours.Enabled)
        {
            // Fewer short days is better, so TrendOk requires the difference to be zero or less.
            rows.Add(new MailTemplateTableRowViewModel
            {
                Title = _translation.Mapper.GetValueOrDefault("overview.worktimeLessThanExpected"),
                Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() || _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0 ? _translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper() + ": " +
                    FormatDuration(WorkTimeSettingsExtensions.ExpectedWorkHoursToSeconds(expectedWorkHours.Hours), decimalSeparator, decimalTime) : null,
                Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfWorkedLessThanRequiredTimeDays) + (multipleUsers ? " (" + FormatUser(currDashbrd.NoOfWorkedLessThanRequiredTimeUsers) + ")" : ""),
                CurrentSubInfo = multipleUsers ? FormatUserNoOfDays(currDashbrd.WorkedLessThanRequiredTimeDaysByUsers) : null,
                CurrentUrl = GetOvertimeUrl(dateRangeInfo.Current, serverUrl),
                Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(prevDashbrd.NoOfWorkedLessThanRequiredTimeDays) + (multipleUsers ? " (" + FormatUser(prevDashbrd.NoOfWorkedLessThanRequiredTimeUsers) + ")" : ""),
                PreviousSubInfo = multipleUsers ? FormatUserNoOfDays(prevDashbrd.WorkedLessThanRequiredTimeDaysByUsers) : null,
                PreviousUrl = GetOvertimeUrl(dateRangeInfo.Previous, serverUrl),
                Trend = currDashbrd.PercentWorkdaysWorked == null || prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfWorkedLessThanRequiredTimeDays - prevDashbrd.NoOfWorkedLessThanRequiredTimeDays, true, true),
                TrendOk = currDashbrd.NoOfWorkedLessThanRequiredTimeDays - prevDashbrd.NoOfWorkedLessThanRequiredTimeDays <= 0,
                AlignVertical = true
            });
        }

        // Late arrival and early leave both depend on the required presence window, so they are
        // added together.
        if (requiredPresence.Enabled)
        {
            rows.AddRange(new []
            {
                new MailTemplateTableRowViewModel
                {
                    // The current cell reads like "3 days (2 users)" when several users are
                    // counted, otherwise just "3 days". The per-user list below it comes from
                    // FormatUserNoOfDays.
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.lateArrival"),
                    Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() || _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0 ? _translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper() + ": " +
                        FormatTime(requiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift), hour24) : null,
                    Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfLateArrivalDays) + (multipleUsers ? " (" + FormatUser(currDashbrd.NoOfLateArrivalUsers) + ")" : ""),
                    CurrentSubInfo = multipleUsers ? FormatUserNoOfDays(currDashbrd.LateArrivalDaysByUsers) : null,
                    CurrentUrl = GetOvertimeUrl(dateRangeInfo.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(prevDashbrd.NoOfLateArrivalDays) + (multipleUsers ? " (" + FormatUser(prevDashbrd.NoOfLateArrivalUsers) + ")" : ""),
                    PreviousSubInfo = multipleUsers ? FormatUserNoOfDays(prevDashbrd.LateArrivalDaysByUsers) : null,
                    PreviousUrl = GetOvertimeUrl(dateRangeInfo.Previous, serverUrl),
                    Trend = currDashbrd.PercentWorkdaysWorked == null || prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfLateArrivalDays - prevDashbrd.NoOfLateArrivalDays, true, true),
                    TrendOk = currDashbrd.NoOfLateArrivalDays - prevDashbrd.NoOfLateArrivalDays <= 0,
                    AlignVertical = true,
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.earlyLeave"),
                    Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() || _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0 ? _translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper() + ": " +
                               FormatTime(requiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift), hour24) : null,
                    Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfEarlyLeaveDays) + (multipleUsers ? " (" + FormatUser(currDashbrd.NoOfEarlyLeaveUsers) + ")" : ""),
                    CurrentSubInfo = multipleUsers ? FormatUserNoOfDays(currDashbrd.EarlyLeaveDaysByUsers) : null,
                    CurrentUrl = GetOvertimeUrl(dateRangeInfo.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(prevDashbrd.NoOfEarlyLeaveDays) + (multipleUsers ? " (" + FormatUser(prevDashbrd.NoOfEarlyLeaveUsers) + ")" : ""),
                    PreviousSubInfo =  multipleUsers ? FormatUserNoOfDays(prevDashbrd.EarlyLeaveDaysByUsers) : null,
                    PreviousUrl = GetOvertimeUrl(dateRangeInfo.Previous, serverUrl),
                    Trend = currDashbrd.PercentWorkdaysWorked == null || prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfEarlyLeaveDays - prevDashbrd.NoOfEarlyLeaveDays, true, true),
                    TrendOk = currDashbrd.NoOfEarlyLeaveDays - prevDashbrd.NoOfEarlyLeaveDays <= 0,
                    AlignVertical = true
                }
            });
        }

        return new MailTemplateTableViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("alerts.workTimeAlerts"),
            TitleUrl = GetDashboardUrl(dateRangeInfo.Current, _appSettingsSnapshot.GetActualServerUrl()),
            Period = GetPeriodName(dateRangeInfo),
            Rows = rows.ToArray(),
            Order = 3
        };
    }
    
     /// <summary>
     /// Averages table (Order 4). Start, end and duration are always formatted; the active, away
     /// and interruption rows are hidden on a side whose PercentWorkdaysWorked is null.
     /// </summary>
     private MailTemplateTableViewModel GetAverageWorkdayTable(MailPeriod dateRangeInfo, DashboardViewModel currDashbrd, DashboardViewModel prevDashbrd)
    {
        string serverUrl = _appSettingsSnapshot.GetActualServerUrl();
        bool hour24 = _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.Hour24;
        string decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
        bool decimalTimeSpan = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.HoursDecimal;

        return new MailTemplateTableViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("startEnd.avgWorkTime"),
            TitleUrl = GetDashboardUrl(dateRangeInfo.Current, serverUrl),
            Period = GetPeriodName(dateRangeInfo),
            Order = 4,
            Rows = new[]
            {
                new MailTemplateTableRowViewModel
                {
                    // An earlier start counts as OK. For example, 8:30 now against 8:45 before is
                    // -900 s, which prints "-0:15" in H:MM form because canBeSimplified is set,
                    // with TrendOk true.
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.avgStartTime"),
                    Current = FormatTime(currDashbrd.AvgStartTime, hour24),
                    CurrentUrl = GetStartEndUrl(dateRangeInfo.Current, serverUrl),
                    Previous = FormatTime(prevDashbrd.AvgStartTime, hour24),
                    PreviousUrl = GetStartEndUrl(dateRangeInfo.Previous, serverUrl),
                    Trend = FormatDuration((currDashbrd.AvgStartTime - prevDashbrd.AvgStartTime), decimalSeparator, decimalTimeSpan, true, true),
                    TrendOk = currDashbrd.AvgStartTime - prevDashbrd.AvgStartTime <= 0
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.avgEndTime"),
                    Current = FormatTime(currDashbrd.AvgEndTime, hour24),
                    CurrentUrl = GetStartEndUrl(dateRangeInfo.Current, serverUrl),
                    Previous = FormatTime(prevDashbrd.AvgEndTime, hour24),
                    PreviousUrl = GetStartEndUrl(dateRangeInfo.Previous, serverUrl),
                    Trend = FormatDuration(currDashbrd.AvgEndTime - prevDashbrd.AvgEndTime, decimalSeparator, decimalTimeSpan, true, true),
                    TrendOk = currDashbrd.AvgEndTime - prevDashbrd.AvgEndTime >= 0
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.avgWorkTime"),
                    Current = FormatDuration(currDashbrd.AvgDuration, decimalSeparator, decimalTimeSpan, false, true),
                    CurrentUrl = GetStartEndUrl(dateRangeInfo.Current, serverUrl),
                    Previous = FormatDuration(prevDashbrd.AvgDuration, decimalSeparator, decimalTimeSpan, false, true),
                    PreviousUrl = GetStartEndUrl(dateRangeInfo.Previous, serverUrl),
                    Trend = FormatDuration(currDashbrd.AvgDuration - prevDashbrd.AvgDuration, decimalSeparator, decimalTimeSpan, true, true),
                    TrendOk = (currDashbrd.AvgDuration - prevDashbrd.AvgDuration >= 0)
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("usage.avgActive"),
                    Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(currDashbrd.AvgActive, decimalSeparator, decimalTimeSpan, false, true),
                    CurrentUrl = GetUsageUrl(dateRangeInfo.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(prevDashbrd.AvgActive, decimalSeparator, decimalTimeSpan, false, true),
                    PreviousUrl = GetUsageUrl(dateRangeInfo.Previous, serverUrl),
                    Trend = prevDashbrd.PercentWorkdaysWorked == null || currDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(currDashbrd.AvgActive - prevDashbrd.AvgActive, decimalSeparator, decimalTimeSpan, true, true),
                    TrendOk = (currDashbrd.AvgActive - prevDashbrd.AvgActive >= 0)
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("usage.avgAway"),
                    Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(currDashbrd.AvgAway, decimalSeparator, decimalTimeSpan, false, true),
                    CurrentUrl = GetUsageUrl(dateRangeInfo.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(prevDashbrd.AvgAway, decimalSeparator, decimalTimeSpan, false, true),
                    PreviousUrl = GetUsageUrl(dateRangeInfo.Previous, serverUrl),
                    Trend = prevDashbrd.PercentWorkdaysWorked == null || currDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(currDashbrd.AvgAway - prevDashbrd.AvgAway, decimalSeparator, decimalTimeSpan, true, true),
                    TrendOk = currDashbrd.AvgAway - prevDashbrd.AvgAway <= 0
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("usage.avgInterruptions"),
                    Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDouble(currDashbrd.AvgNoOfInteruptions, decimalSeparator),
                    CurrentUrl = GetUsageUrl(dateRangeInfo.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDouble(prevDashbrd.AvgNoOfInteruptions, decimalSeparator),
                    PreviousUrl = GetUsageUrl(dateRangeInfo.Previous, serverUrl),
                    Trend = prevDashbrd.PercentWorkdaysWorked == null || currDashbrd.PercentWorkdaysWorked == null ? null : FormatDouble(currDashbrd.AvgNoOfInteruptions - prevDashbrd.AvgNoOfInteruptions, decimalSeparator, true),
                    TrendOk = currDashbrd.AvgNoOfInteruptions - prevDashbrd.AvgNoOfInteruptions <= 0
                }
            }
        };
    }
    
    /// <summary>
    /// Top achievers table (Order 5) with trends turned off. It names one user per category and
    /// period, and a missing entry leaves that cell null.
    /// </summary>
    private MailTemplateTableViewModel GetTopAchieversTable(MailPeriod dateRangeInfo, DashboardViewModel currDashbrd, DashboardViewModel prevDashbrd)
    {
        string serverUrl = _appSettingsSnapshot.GetActualServerUrl();
        bool hour24 = _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.Hour24;
        string decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
        bool decimalTimeSpan = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.HoursDecimal;

        return new MailTemplateTableViewModel {
            TrendEnabled = false,
            Title = _translation.Mapper.GetValueOrDefault("dashboard.topAchivers"),
            TitleUrl = GetDashboardUrl(dateRangeInfo.Current, serverUrl),
            Period = GetPeriodName(dateRangeInfo),
            Order = 5,
            Rows = new[] {
                new MailTemplateTableRowViewModel
                {
                    // Each sub-info is a one-element array whose element is null when the period
                    // has no such person.
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.mostOnTheJob"),
                    Current = currDashbrd.MostOnTheJob?.Name,
                    CurrentSubInfo = new[] { FormatDuration(currDashbrd.MostOnTheJob?.Value, decimalSeparator, decimalTimeSpan) },
                    CurrentUrl = GetTotalHoursUrl(dateRangeInfo.Current, serverUrl),
                    Previous = prevDashbrd.MostOnTheJob?.Name,
                    PreviousSubInfo = new[] { FormatDuration(prevDashbrd.MostOnTheJob?.Value, decimalSeparator, decimalTimeSpan) },
                    PreviousUrl = GetTotalHoursUrl(dateRangeInfo.Previous, serverUrl)
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.leastIdle"),
                    Current = currDashbrd.LeastAway?.Name,
                    CurrentSubInfo = new[] { FormatDuration(currDashbrd.LeastAway?.Value, decimalSeparator, decimalTimeSpan) },
                    CurrentUrl =  GetUsageUrl(dateRangeInfo.Current, serverUrl),
                    Previous = prevDashbrd.LeastAway?.Name,
                    PreviousSubInfo = new[] { FormatDuration(prevDashbrd.LeastAway?.Value, decimalSeparator, decimalTimeSpan) },
                    PreviousUrl = GetUsageUrl(dateRangeInfo.Previous, serverUrl),
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.earliestPerson"),
                    Current = currDashbrd.EarliestPerson?.Name,
                    CurrentSubInfo = new[] { FormatTime(currDashbrd.EarliestPerson?.Value, hour24) },
                    CurrentUrl = GetStartEndUrl(dateRangeInfo.Current, serverUrl),
                    Previous = prevDashbrd.EarliestPerson?.Name,
                    PreviousSubInfo = new[] { FormatTime(prevDashbrd.EarliestPerson?.Value, hour24) },
                    PreviousUrl = GetStartEndUrl(dateRangeInfo.Previous, serverUrl),
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.latestToGoHome"),
                    Current = currDashbrd.LatestToGoHome?.Name,
                    CurrentSubInfo = new[] { FormatTime(currDashbrd.LatestToGoHome?.Value, hour24) },
                    CurrentUrl = GetStartEndUrl(dateRangeInfo.Current, serverUrl),
                    Previous = prevDashbrd.LatestToGoHome?.Name,
                    PreviousSubInfo = new[] { FormatTime(prevDashbrd.LatestToGoHome?.Value, hour24) },
                    PreviousUrl = GetStartEndUrl(dateRangeInfo.Previous, serverUrl)
                }
            }
        };
    }

    /* END => TABLE METHODS */
}
