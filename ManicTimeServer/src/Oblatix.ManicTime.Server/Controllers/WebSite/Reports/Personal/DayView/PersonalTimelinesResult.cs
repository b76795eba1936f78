/*
 * Result of the personal timelines request: the day start shift, the users' details and whether a
 * server timeline exists.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

public class PersonalTimelinesResult
{
    public DayStartShift ShiftDayStart { get; set; }
    public UserDetailsViewModel[] Users { get; set; }
    public bool ServerTimelineExists { get; set; }
}
