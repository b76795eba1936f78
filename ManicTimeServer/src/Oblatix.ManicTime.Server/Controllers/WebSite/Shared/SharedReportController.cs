/*
 * Serves the read-only data behind a report that is shared by hash: display settings, one tag
 * report per stored tag combination, and a table of tag totals split into date columns. Each
 * endpoint first loads the shared report by its hash and returns an error status when no report is
 * found. For the table, a report query supplies the timelines. Activities from each timeline pass
 * through a matcher built from the first tag combination into a tree builder. The tree's
 * per-column rounded totals are then cut into groups, capped at maxResultCount items in all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.TimeSheet;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

[Route("ui-api/sharedReport")]
public class SharedReportController : Controller
{
    private readonly SharedReportsDatabase _sharedReportsDatabase;
    private readonly TagReports _tagReports;
    private readonly AnalyticsService _analyticsService;
    private readonly MTGrammarWrapper _queryParser;
    private readonly TimeSheetActivityReader _timeSheetActivityReader;
    private readonly IUserDatabase _userDatabase;
    private readonly ITimelineService _timelineService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly RequestStore _requestStore;

    public SharedReportController(SharedReportsDatabase sharedReportsDatabase, TagReports tagReports, AnalyticsService analyticsService,
        MTGrammarWrapper queryParser, TimeSheetActivityReader timeSheetActivityReader, IUserDatabase userDatabase, ITimelineService timelineService,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase, GlobalAppSettings globalAppSettings, IMultitenancySettings multitenancySettings,
        RequestStore requestStore)
    {
        _sharedReportsDatabase = sharedReportsDatabase;
        _tagReports = tagReports;
        _analyticsService = analyticsService;
        _queryParser = queryParser;
        _timeSheetActivityReader = timeSheetActivityReader;
        _userDatabase = userDatabase;
        _timelineService = timelineService;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _globalAppSettings = globalAppSettings;
        _multitenancySettings = multitenancySettings;
        _requestStore = requestStore;
    }
    
    /// <summary>
    /// An unknown hash gives 401 here, while the two report endpoints below return 403 for the same
    /// case.
    /// </summary>
    [HttpGet, Route("{hash}/settings")]
    public async Task<IActionResult> GetSettings(string hash, CancellationToken cancellationToken)
    {
        var sharedReport = await _sharedReportsDatabase.GetSharedReportByHashAsync(hash, cancellationToken);
        if (sharedReport == null)
        {
            return StatusCode(StatusCodes.Status401Unauthorized);
        }

        return new ObjectResult(SharedReportSettings.CreateFromServerSettings(_globalAppSettings.GetSnapshot()));
    }

    [HttpGet, Route("getSharedReport")]
    public async Task<IActionResult> GetSharedReport(string from, string to, string groupBy, string hash, CancellationToken cancellationToken)
    {
        var sharedReport = await _sharedReportsDatabase.GetSharedReportByHashAsync(hash, cancellationToken);
        if (sharedReport == null)
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        // A null, unknown or otherwise unparseable groupBy falls back to Durations rather than
        // failing the request.
        if (!Enum.TryParse<TagReportTotalBy>(groupBy, out var totalBy))
        {
            totalBy = TagReportTotalBy.Durations;
        }

        var fromDate = from.ToDate();
        var toDate = to.ToDate();
        
        // With multitenancy enabled, the query is limited to the current request user's id;
        // otherwise a null scope is passed on.
        var userScope = _multitenancySettings.Enabled ? new[] { _requestStore.User.UserId.ToString() } : null;
        var reportQuery = await _analyticsService.CreateReportQueryAsync(ReportGroupType.Shared, null, userScope, cancellationToken, includeRecentTimelines: true);
        
        var tagReportResultByTagCombination = new List<Tuple<string, TagReportResult>>();
        // Tag reports run one after another in the stored order of combinations. Each result is
        // paired with its combination string so the view model can label it.
        foreach (var tagCombination in sharedReport.TagCombinations)
        {
            // BillableFilterType is stored as a number and is cast straight to TagLabelFilterType
            // for the Billable label filter.
            var tagReportResult = await _tagReports.GetAsync(new GetTagsQuery(
                fromDate,
                toDate,
                daysOfWeek: null,
                hoursOfDay: null,
                tagCombination,
                totalBy,
                new TagLabelFilter(TagLabels.Billable, (TagLabelFilterType) sharedReport.BillableFilterType),
                reportQuery), cancellationToken);
            
            tagReportResultByTagCombination.Add(Tuple.Create(tagCombination, tagReportResult));
        }

        return new ObjectResult(SharedReportViewModel.Create(sharedReport.Name, tagReportResultByTagCombination.ToArray()));
    }

    [HttpGet, Route("getSharedReportTable")]
    public async Task<IActionResult> GetSharedReportTable(string from, string to, string groupBy, string hash, int maxResultCount, CancellationToken cancellationToken)
    {
        var sharedReport = await _sharedReportsDatabase.GetSharedReportByHashAsync(hash, cancellationToken);
        if (sharedReport == null)
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        // The table only ever uses TagCombinations[0], so an empty array returns a null body
        // before that index is read.
        if (sharedReport.TagCombinations.Length == 0)
        {
            return new ObjectResult(null);
        }

        var settingsSnapshot = _globalAppSettings.GetSnapshot();
        var dayStartShift = settingsSnapshot.GetDayStartShift();

        var fromDate = from.ToDate();
        var toDate = to.ToDate();

        var userScope = _multitenancySettings.Enabled ? new[] { _requestStore.User.UserId.ToString() } : null;
        var reportQuery = await _analyticsService.CreateReportQueryAsync(ReportGroupType.Shared, null, userScope, cancellationToken, includeRecentTimelines: true);
        // Regex.Escape neutralises regex characters in the tag text, and the Replace escapes
        // double quotes so the pattern can sit inside the quoted tag query. The (?i:^…) group
        // makes the match case-insensitive and anchored at the start. For example, the combination
        // a.b becomes #"(?i:^a\.b)".
        var queryMatcher = new QueryToActivityMatcher(_queryParser, $"#\"(?i:^{Regex.Escape(sharedReport.TagCombinations[0]).Replace("\"", "\\\"")})\"");
        // Only the value 1 limits the table to billable activities; every other value includes all
        // activities.
        var onlyBillable = sharedReport.BillableFilterType == 1;
        var totalBy = GetTimeSheetTotalByFromGroupByParam(groupBy);
        // Columns run from the start of fromDate to the start of toDate.
        // GetSharedReportTableGroups later walks them by index alongside RoundedPartialTotals.
        var totalsColumnGenerator = new TotalsColumnGenerator(settingsSnapshot.GetGeneralFirstDayOfWeek(), totalBy, fromDate.StartDateTime(), toDate.StartDateTime(), null);
        var tagOptions = Reports.Analytics.TimeSheet.ColumnOptions.Columns.Where(a => a.ColumnType == ColumnType.Tags);
        var timeSheetTreeBuilder = new TimeSheetTreeBuilder(tagOptions, true, totalsColumnGenerator, dayStartShift);
        await AddActivitiesToTimeSheetTreeBuilderAsync(reportQuery, fromDate, toDate, onlyBillable, queryMatcher, timeSheetTreeBuilder, dayStartShift, cancellationToken);
        
        // This must run before the groups are built, because GetSharedReportTableGroups reads
        // RoundedPartialTotals. All the rounding options passed here are off or zero.
        timeSheetTreeBuilder.UpdateRoundedTotals(new TimeSheetRounding(false, 0, RoundingOption.None, false));
        var tree = timeSheetTreeBuilder.GetTreeList();
        if (tree == null || !tree.Any())
        {
            return new ObjectResult(null);
        }
        
        var sharedReportTableGroups = GetSharedReportTableGroups(totalsColumnGenerator, tree, maxResultCount, dayStartShift);
        return new ObjectResult(new SharedReportTableViewModel()
        {
            Groups = sharedReportTableGroups
        });
    }

    private async Task AddActivitiesToTimeSheetTreeBuilderAsync(
        CommonReportQuery reportQuery,
        Date fromDate,
        Date toDate,
        bool onlyBillable,
        QueryToActivityMatcher queryMatcher,
        TimeSheetTreeBuilder timeSheetTreeBuilder,
        DayStartShift shiftDayStart,
        CancellationToken cancellationToken)
    {
        // Callback handed to the activity reader. It adds only the activities that satisfy the tag
        // matcher, so the tree never sees any others.
        void AddActivityToTreeBuilder(TimeSheetActivity activity)
        {
            if (queryMatcher.IsSatisfiedBy(activity, true))
            {
                timeSheetTreeBuilder.AddActivity(activity);
            }
        }
        
        // Timelines are read one at a time. For each one, the owner, the timeline and its
        // environment are loaded, then activities are streamed from the start of fromDate to the
        // end of toDate.
        foreach (var reportQueryTimeline in reportQuery.Timelines)
        {
            // Single throws unless the lookup returns exactly one user for the owner id.
            var user = (await _userDatabase.GetUsersAsync(cancellationToken, reportQueryTimeline.Owner.UserId)).Single();
            var timeline = await _timelineService.GetTimelineAsync(reportQueryTimeline.TimelineKey, cancellationToken);
            var environment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);
            await _timeSheetActivityReader.EnumerateActivitiesAsync(user, timeline, environment, fromDate.StartDateTime(), toDate.EndDateTime(), onlyBillable, shiftDayStart, AddActivityToTreeBuilder, cancellationToken);
        }
    }

    /// <summary>
    /// Builds one group per date column that has data. In each column, the items are the non-total
    /// tree nodes whose rounded partial total at index i is positive, sorted by hours in descending
    /// order. Comments are collected from that column's shifted start up to the next column's
    /// shifted start, or with no end for the last column.
    /// </summary>
    private SharedReportTableGroupViewModel[] GetSharedReportTableGroups(TotalsColumnGenerator totalsColumnGenerator, List<TagNode> tree, int maxResultCount, DayStartShift shiftDayStart)
    {
        var total = 0;
        var i = 0;
        var result = new List<SharedReportTableGroupViewModel>();
        foreach (var c in totalsColumnGenerator.Columns)
        {
            var items = tree
                .Where(a => !a.IsTotalsNode && a.RoundedPartialTotals[i] > 0)
                .Select(a =>
                {
                    // DateTime.MinValue is mapped to DateTimeOffset.MinValue instead of adding the
                    // day-start shift, which could fall below the minimum value.
                    var dateTimeOffset = c == DateTime.MinValue ? DateTimeOffset.MinValue : c.Add(shiftDayStart);
                    var distinctCommentsInRange = a.GetDistinctCommentsInRange(dateTimeOffset, totalsColumnGenerator.ColumnsCount > i + 1 ? totalsColumnGenerator.Columns[i + 1].Add(shiftDayStart) : null);
                    return new SharedReportTableGroupItemViewModel(TagNode.GetDisplayName(a), distinctCommentsInRange.CombineNotes(), TimeSpan.FromSeconds(a.RoundedPartialTotals[i]).TotalHours);
                })
                .OrderByDescending(a => a.TotalHours)
                .ToArray();

            // An empty column still advances i, so the index stays aligned with Columns and
            // RoundedPartialTotals.
            if (items.Length == 0)
            {
                i++;
                continue;
            }
            // The group total is taken before any truncation below, so it still covers every item
            // in the column even when only some are returned.
            var totalHours = items.Sum(a => a.TotalHours);
            // Once the running count reaches the cap, the column is trimmed, its total is hidden
            // and the loop stops. With maxResultCount 10 and total 7, a column of 5 items keeps 3.
            // A column of exactly 3 items also lands here, because the check uses >=.
            if (total + items.Length >= maxResultCount)
            {
                items = items.Take(maxResultCount - total).ToArray();
                result.Add(new SharedReportTableGroupViewModel(c, items, totalHours, showTotal: false));
                break;
            }
            // Counts the items returned so far across all groups, which drives the cap check
            // above.
            total += items.Length;
            result.Add(new SharedReportTableGroupViewModel(c, items, totalHours, showTotal: true));
            i++;
        }

        return result.ToArray();
    }

    /// <summary>
    /// Translates the groupBy text into the time sheet's TotalType. Values that do not parse, and
    /// enum values with no matching case, both end as Duration.
    /// </summary>
    private TotalType GetTimeSheetTotalByFromGroupByParam(string groupBy)
    {
        if (!Enum.TryParse<TagReportTotalBy>(groupBy, out var totalBy))
        {
            totalBy = TagReportTotalBy.Durations;
        }

        switch (totalBy)
        {
            case TagReportTotalBy.Counts:
                return TotalType.Count;
            case TagReportTotalBy.Durations:
                return TotalType.Duration;
            case TagReportTotalBy.PeaksVsIdlesPercentage:
                return TotalType.PeaksVsIdlePercentage;
            case TagReportTotalBy.Transitions:
                return TotalType.Transition;
            case TagReportTotalBy.AverageDurations:
                return TotalType.AverageDurations;
            default:
                return TotalType.Duration;
        }
    }
}
