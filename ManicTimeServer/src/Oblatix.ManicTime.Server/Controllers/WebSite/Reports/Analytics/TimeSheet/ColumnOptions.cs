/*
 * Describes the time-sheet report columns: each entry pairs a column type with a function that
 * turns one TimeSheetActivity into the cell values for that column. Tag columns read from the
 * activity's comma-separated DisplayName. Date columns first subtract the activity's day-start
 * shift, so they follow the shifted day rather than the calendar day. One entry yields as many
 * values as the activity has tags and is marked to spread across several numbered columns; the
 * rest yield at most one value each.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.TimeSheet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet
{
    /// <summary>
    /// Describes how to fill one column type from a time-sheet activity.
    /// </summary>
    public class ColumnOption : IColumnOption
    {
        public string Name { get; set; }
        public ColumnType ColumnType { get; set; }
        /// <summary>
        /// Returns the cell values for one activity; a column producing a single cell still returns
        /// a one-item sequence, and tag columns past the last tag return an empty one.
        /// </summary>
        public Func<TimeSheetActivity, IEnumerable<object>> Rows { get; set; }
        /// <summary>
        /// When true, each value from Rows gets its own column, titled by passing its index to
        /// GetIndexName.
        /// </summary>
        public bool MultipleColumns { get; set; }
        /// <summary>
        /// Builds the header text; columns with one value ignore the index and return a fixed
        /// title.
        /// </summary>
        public Func<int, string> GetIndexName { get; set; }
    }

    public class ColumnOptions
    {
        /// <summary>
        /// Date entries shift the start back before reading it: with a four-hour shift, an activity
        /// starting at 02:00 on the 10th lands on Day 9th, and one at 02:00 on the 1st counts
        /// toward the previous month and, in January, the previous year. Billable is matched to its
        /// label ignoring case.
        /// </summary>
        public static readonly ColumnOption[] Columns = new[]
        {
            new ColumnOption
            {
                // "Dev, Client A" gives the trimmed values "Dev" and "Client A"; the numbered
                // entries that follow take one position each through Skip and Take.
                ColumnType = ColumnType.Tags,
                MultipleColumns = true,
                GetIndexName = a => "Tag " + a,
                Rows = a => a.DisplayName.Split(',').Select(c => c.Trim()).Cast<object>()
            },
            new ColumnOption
            {
                ColumnType = ColumnType.Tag1,
                MultipleColumns = false,
                GetIndexName = a => "Tag 1",
                Rows = a => a.DisplayName.Split(',').Select(c => c.Trim()).Take(1).Cast<object>()
            },
            new ColumnOption
            {
                ColumnType = ColumnType.Tag2,
                MultipleColumns = false,
                GetIndexName = a => "Tag 2",
                Rows = a => a.DisplayName.Split(',').Select(c => c.Trim()).Skip(1).Take(1).Cast<object>()
            },
            new ColumnOption
            {
                ColumnType = ColumnType.Tag3,
                MultipleColumns = false,
                GetIndexName = a => "Tag 3",
                Rows = a => a.DisplayName.Split(',').Select(c => c.Trim()).Skip(2).Take(1).Cast<object>()
            },
            new ColumnOption
            {
                ColumnType = ColumnType.Tag4,
                MultipleColumns = false,
                GetIndexName = a => "Tag 4",
                Rows = a => a.DisplayName.Split(',').Select(c => c.Trim()).Skip(3).Take(1).Cast<object>()
            },
            new ColumnOption
            {
                ColumnType = ColumnType.Notes,
                MultipleColumns = false,
                GetIndexName = a => "Notes",
                Rows = a => new List<object> { a.Notes ?? "" }
            },
            new ColumnOption
            {
                ColumnType = ColumnType.Day,
                MultipleColumns = false,
                GetIndexName = a => "Day",
                Rows = a => new List<object> { a.StartTime.Subtract(a.DayStartShift).Date }
            },
            new ColumnOption
            {
                ColumnType = ColumnType.Month,
                MultipleColumns = false,
                GetIndexName = a => "Month",
                Rows = a => new List<object> { a.StartTime.Subtract(a.DayStartShift).GetMonthFirstDate() }
            },
            new ColumnOption
            {
                ColumnType = ColumnType.Year,
                MultipleColumns = false,
                GetIndexName = a => "Year",
                Rows = a => new List<object> { a.StartTime.Subtract(a.DayStartShift).Year }
            },
            new ColumnOption
            {
                ColumnType = ColumnType.User,
                MultipleColumns = false,
                GetIndexName = a => "User",
                Rows = a => new List<object> { a.User }
            },
            new ColumnOption
            {
                ColumnType = ColumnType.Device,
                MultipleColumns = false,
                GetIndexName = a => "Device",
                Rows = a => new List<object> { a.Source }
            },
            new ColumnOption
            {
                ColumnType = ColumnType.Billable,
                MultipleColumns = false,
                GetIndexName = a => "Billable",
                Rows = a => new List<object> { a.Labels.Contains(TagLabels.Billable, StringComparer.OrdinalIgnoreCase) ? "Billable" : "Non-billable" }
            },
        };
    }
}
