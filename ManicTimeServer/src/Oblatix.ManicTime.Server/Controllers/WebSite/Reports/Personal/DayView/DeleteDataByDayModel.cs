/*
 * Request body for deleting data on one day, limited to the given time intervals and environment
 * ids.
 */
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

public class DeleteDataByDayModel
{
    public TimeInterval[] TimeIntervals { get; set; }
    public string Date { get; set; }
    public string[] EnvironmentIds { get; set; }
    public int? UserId { get; set; }

    /// <summary>
    /// Rebuilt on every read, with one entry per TimeIntervals item in the same order.
    /// </summary>
    public ActivityTimeInterval[] ActivityTimeIntervals =>
        TimeIntervals.Select(a => ActivityTimeInterval.CreateValidOrNull(a.From, a.To)).ToArray();
}
