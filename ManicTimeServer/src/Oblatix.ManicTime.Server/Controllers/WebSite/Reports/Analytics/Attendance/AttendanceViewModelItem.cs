/*
 * Builds attendance rows for a report period, one per group in the active-days result. For person
 * or team grouping it also adds one row per leave group that has no activity group. Leave data is
 * fetched once up front and matched to each group; leave workdays are then subtracted from worked
 * days and, except for person grouping, from absent days. Every row's total is the number of
 * supplied workdays. For more than one user the rows are then narrowed by the attendance filter,
 * while a single user keeps every row.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance {
    public class AttendanceViewModelItem {
        public string GroupId { get; set; }

        public string GroupName { get; set; }

        public int ActiveWorkdayCount { get; set; }

        public int AbsentWorkdayCount { get; set; }

        public int ActiveWorkFreeDayCount { get; set; }

        public int LeaveWorkdaysCount { get; set; }
        
        public int TotalWorkdayCount { get; set; }

        public static async Task<AttendanceViewModelItem[]> CreateFromResult(
            Date fromDate,
            Date toDate,
            ActiveDaysResult activeDaysResult,
            int attendanceFilter,
            int? teamId,
            string[] userIds,
            int currentUserId,
            GroupByUnit groupByUnit,
            LeaveControllerService leaveControllerService,
            DateTime[] workDays) {
            // A null userIds array counts as not single, because the null-conditional length
            // comparison yields false.
            var isSingleUser = userIds?.Length == 1;

            var leavesByUsers = Array.Empty<LeaveByGroup>();
            // This condition reduces to fetching leaves unless grouping is global with zero or
            // several users; in that case leavesByUsers stays empty and no group gets leave days.
            if (groupByUnit != GroupByUnit.Global && !isSingleUser || isSingleUser) {
                leavesByUsers = await leaveControllerService.CreateDataForAttendanceDetailsAsync(teamId, userIds, currentUserId, fromDate.ToDateOnly(), toDate.ToDateOnly(), groupByUnit).ConfigureAwait(false);
            }

            var result = activeDaysResult.Groups.Select(a => {
                var leavesForGroup = leaveControllerService.GetLeavesByGroup(leavesByUsers, isSingleUser, groupByUnit, a.GroupId);
                // Except compares days as DateTime values and also drops duplicates, so a day
                // worked twice counts once; for example, 5 worked days with 2 of them on leave
                // give an active count of 3.
                return new AttendanceViewModelItem {
                    GroupId = a.GroupId,
                    GroupName = a.GroupName,
                    ActiveWorkdayCount = a.WorkedWorkDays.Select(f => f.Day.StartDateTime()).Except(leavesForGroup?.LeaveWorkDays ?? Array.Empty<DateTime>()).ToArray().Length,
                    AbsentWorkdayCount = groupByUnit == GroupByUnit.Person ?
                        a.AbsentDays.Length : // if user, don't look for leaves
                        a.AbsentDays.Except(leavesForGroup?.LeaveWorkDays ?? Array.Empty<DateTime>()).ToArray().Length,
                    ActiveWorkFreeDayCount = a.NoOfWorkingWorkFreeDays,
                    LeaveWorkdaysCount = groupByUnit == GroupByUnit.Global && !isSingleUser ? 0 : leavesForGroup?.LeaveWorkDays?.Length ?? 0,
                    TotalWorkdayCount = workDays.Length,
                };
            });

            if (groupByUnit is GroupByUnit.Person or GroupByUnit.Team) {
                // Group ids may hold several parts joined by ';', and only the first part is
                // compared with leave group ids; for example, "12;7" becomes "12".
                var userIdsFromActiveDaysResult = activeDaysResult.Groups.Select(a => a.GroupId.Contains(";") ? a.GroupId.Split(";").First() : a.GroupId).ToArray();

                // Adds people who took leave but have no activity group, with zero activity counts
                // so they still appear in the report.
                var resultAdditionalUsers = leavesByUsers.Where(a => !userIdsFromActiveDaysResult.Contains(a.GroupId)).Select(a => new AttendanceViewModelItem {
                    GroupId = a.GroupId,
                    GroupName = a.DisplayName,
                    ActiveWorkdayCount = 0,
                    AbsentWorkdayCount = 0,
                    ActiveWorkFreeDayCount = 0,
                    LeaveWorkdaysCount = groupByUnit == GroupByUnit.Global && !isSingleUser ? -1 : a?.LeaveWorkDays?.Length ?? 0,
                    TotalWorkdayCount = workDays.Length
                });

                result = result.Concat(resultAdditionalUsers);
            }

            // For single user we want to show full details (data for every day of selected period)
            if (!isSingleUser) {
                // Use filters for multiple users
                result = attendanceFilter switch {
                    (int)AttendanceFilterBy.ABSENTDAYS => result.Where(a => a.AbsentWorkdayCount > 0),
                    (int)AttendanceFilterBy.ACTIVEDAYS => result.Where(a => a.ActiveWorkdayCount > 0),
                    (int)AttendanceFilterBy.LEAVEDAYS => result.Where(a => a.LeaveWorkdaysCount > 0),
                    _ => result, // no filter
                };
            }

            // The query is deferred, so the per-group leave lookups, the added rows and the filter
            // all run only at this point.
            return result.ToArray();
        }
    }
}
