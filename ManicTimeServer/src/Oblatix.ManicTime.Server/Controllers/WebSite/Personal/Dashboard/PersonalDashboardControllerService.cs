/*
 * Builds one user's personal dashboard for a given date. It reads a settings snapshot and lets the
 * user's custom work time entry override the global expected hours and required presence values.
 * It asks each of the four sections for the date range it needs and merges those ranges into one
 * span. It then reads that user's day work summaries once for the whole span and passes the same
 * summaries to the header, progress, untagged time and work history factories. The result is null
 * when the reader returns no summaries.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Dashboard.ViewModels;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.FirstLastActiveTime;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;

public class PersonalDashboardControllerService
{
    private readonly DayWorkSummaryReader _dayWorkSummaryReader;

    private readonly FirstLastActiveTimeReport _firstLastActiveTimeReport;
    private readonly GlobalAppSettings _globalAppSettings;

    public PersonalDashboardControllerService(
        GlobalAppSettings globalAppSettings,
        DayWorkSummaryReader dayWorkSummaryReader,
        FirstLastActiveTimeReport firstLastActiveTimeReport)
    {
        _globalAppSettings = globalAppSettings;
        _dayWorkSummaryReader = dayWorkSummaryReader;
        _firstLastActiveTimeReport = firstLastActiveTimeReport;
    }

    public async Task<PersonalDashboardViewModel?> GetPersonalDashboardAsync(
        DateOnly date,
        int currentUserId,
        CancellationToken cancellationToken)
    {
        var settingsSnapshot = _globalAppSettings.GetSnapshot();

        var expectedWorkHours = settingsSnapshot.GetWorkTimeExpectedWorkHours();
        var requiredPresence = settingsSnapshot.GetWorkTimeRequiredPresence();

        var dayStartShift = settingsSnapshot.GetDayStartShift();
        // SingleOrDefault throws if more than one custom entry has this owner id, and yields null
        // when none does.
        var customWorkTimeSettings = settingsSnapshot.GetWorkTimeCustomWorkTime().SingleOrDefault(a => a.OwnerId == currentUserId);

        // Each value is overridden on its own: a missing custom entry, a missing section or a null
        // field falls back to the global setting.
        var requiredPresenceEnabled = customWorkTimeSettings?.RequiredPresence?.Enabled ?? requiredPresence.Enabled;
        var requiredStartTimeOfDay = customWorkTimeSettings?.RequiredPresence?.StartTimeOfDay ?? requiredPresence.StartTimeOfDay;
        var requiredEndTimeOfDay = customWorkTimeSettings?.RequiredPresence?.EndTimeOfDay ?? requiredPresence.EndTimeOfDay;

        var expectedWorkHourEnabled = customWorkTimeSettings?.ExpectedWorkHours?.Enabled ?? expectedWorkHours.Enabled;
        var expectedUserWorkHours = customWorkTimeSettings?.ExpectedWorkHours?.Hours ?? expectedWorkHours.Hours;

        var firstLastActiveTime = await _firstLastActiveTimeReport.GetAsync(cancellationToken).ConfigureAwait(false);

        var firstDayOfWeek = settingsSnapshot.GetGeneralFirstDayOfWeek();

        // With hours enabled at 8, the value is 8. When disabled, it is null, so the progress
        // section gets no expected hours.
        double? expectedHoursDefaultValue = expectedWorkHourEnabled ? expectedUserWorkHours : null;

        var headerDataDateInterval = PersonalDashboardHeaderViewModel.GetDataDateInterval(date, firstDayOfWeek);
        var progressDataDateInterval = PersonalDashboardProgressViewModel.GetDataDateInterval(date);
        // The untagged time and work history ranges are anchored at the end of the date's month,
        // not at the date itself.
        var untaggedDataDateInterval = PersonalDashboardUntaggedTimeViewModel.GetDataDateInterval(date.MonthEnd());
        var workHistoryDataDateInterval = PersonalDashboardWorkHistoryViewModel.GetDataDateInterval(date.MonthEnd());

        // With four ranges passed, the merged interval always has a value, and every section's
        // range fits inside it.
        var dateInterval = GetIncludeAllInterval(
            headerDataDateInterval,
            progressDataDateInterval,
            untaggedDataDateInterval,
            workHistoryDataDateInterval
        );

        // A single query covers the merged span and is narrowed to the current user, so all
        // sections share one read.
        var query = DayWorkSummaryQuery.GroupByUser(dateInterval.Start, dateInterval.End, withMetadata: true)
            with
        {
            Filter = a => a.OwnerId == currentUserId
        };

        var summaries = await _dayWorkSummaryReader.GetSingleAsync(query, cancellationToken).ConfigureAwait(false);
        if (summaries is null)
        {
            return null; //user not found
        }

        var headerViewModel = PersonalDashboardHeaderViewModel.Create(date, firstDayOfWeek, expectedWorkHourEnabled, summaries);
        var progressModel = PersonalDashboardProgressViewModel.Create(
            progressDataDateInterval.End,
            settingsSnapshot.GetDayStartShift(),
            expectedHoursDefaultValue,
            requiredPresenceEnabled ? TimeOnly.FromTimeSpan(requiredStartTimeOfDay) : null,
            requiredPresenceEnabled ? TimeOnly.FromTimeSpan(requiredEndTimeOfDay) : null,
            summaries
        );

        var untaggedTimeModel = PersonalDashboardUntaggedTimeViewModel.Create(untaggedDataDateInterval.End, summaries);

        var workHistoryModel =
            PersonalDashboardWorkHistoryViewModel.Create(
                workHistoryDataDateInterval.End,
                firstLastActiveTime.FirstActiveTime?.ShiftedStartDate(dayStartShift),
                summaries,
                DateTime.Today
            );

        return new PersonalDashboardViewModel(headerViewModel, progressModel, untaggedTimeModel, workHistoryModel);
    }

    /// <summary>
    /// Takes the earliest start and the latest end. For example, Mar 1–Mar 7 and Feb 1–Mar 31 merge
    /// to Feb 1–Mar 31. With no intervals it returns null.
    /// </summary>
    private Interval<DateOnly>? GetIncludeAllInterval(params Interval<DateOnly>[] intervals)
    {
        DateOnly? min = null;
        DateOnly? max = null;

        foreach (var interval in intervals)
        {
            if (min is null || interval.Start < min)
            {
                min = interval.Start;
            }

            if (max is null || interval.End > max)
            {
                max = interval.End;
            }
        }

        // Both min and max are set on the first pass, so max is non-null whenever min is.
        return min is not null ? Interval.Create(min.Value, max!.Value) : null;
    }
}
