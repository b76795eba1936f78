/*
 * Converts the finished timesheet tree into a jagged array: a first row of TimesheetHeader cells
 * followed by one row of cell values per node. Each data row holds the grouping column values,
 * each rounded partial total and, when requested, the overall total and notes, with seconds turned
 * into hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.TimeSheet;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet
{
    public class TimeSheetToText
    {
        public static object[][] GetText(IEnumerable<TagNode> nodes, IEnumerable<GeneratedColumn> columns, IEnumerable<object> totalsNames,
            bool includeTotal, bool includeComments)
        {
            var header = columns.Select(a => new TimesheetHeader { Value = a.Name, Type = a.ColumnType.ToString() }).ToList();
            // Header order must match the row order built below: grouping columns, partial totals,
            // optional Total, optional Notes.
            totalsNames.Each(a => header.Add(new TimesheetHeader { Value = a, Type = "Total" }));

            if (includeTotal)
                header.Add(new TimesheetHeader { Value = "Total", Type = "Total" });

            if (includeComments)
                header.Add(new TimesheetHeader { Value = "Notes", Type = "Notes" });

            var lines = new List<object[]> { header.ToArray() };
            
            foreach (var node in nodes)
            {
                var row = new List<object>();
                columns.Each((a,c) =>
                {
                    // A totals node keeps a value only in its first grouping column and blanks the
                    // rest.
                    if (node.IsTotalsNode && c != 0)
                        row.Add("");
                    else
                        row.Add(node[a.Name]);
                });

                // Totals are stored in seconds and emitted as fractional hours, so 5400 seconds
                // becomes 1.5.
                node.RoundedPartialTotals.Each(a => row.Add(TimeSpan.FromSeconds(a).TotalHours));

                if (includeTotal)
                    row.Add(TimeSpan.FromSeconds(node.Total).TotalHours);

                if (includeComments)
                    row.Add(node.Comments);

                lines.Add(row.ToArray());
            }
            return lines.ToArray();
        }
    }
}
