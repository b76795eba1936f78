/*
 * Works out the period columns of a timesheet, each identified by the first date of its day, week,
 * month or year between the requested from and to dates. The constructor builds the column list
 * once, then the tree builder maps an activity date to a column with GetColumnIndex, and the
 * report header is produced from the same list by GetTotalsHeaderNames. With TotalType.None the
 * list holds one DateTime.MinValue entry that stands for a single overall total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.TimeSheet;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet
{
    public class TotalsColumnGenerator : IColumnGenerator
    {
        private readonly DayOfWeek _firstDayOfWeek;
        private readonly TotalType _totalType;
        private readonly DateTime _from;
        private readonly DateTime _to;
        private readonly DayOfWeek[] _daysOfWeek;

        public List<DateTime> Columns { get; private set; }

        public TotalsColumnGenerator(DayOfWeek firstDayOfWeek, TotalType totalType, DateTime from, DateTime to, DayOfWeek[] daysOfWeek)
        {
            _firstDayOfWeek = firstDayOfWeek;
            _totalType = totalType;
            _from = from;
            _to = to;
            _daysOfWeek = daysOfWeek;

            GenerateColumns(totalType, from, to);
        }

        public int ColumnsCount => Columns.Count;

        /// <summary>
        /// Clamps the requested range to the generator's own from and to, then lists the dates
        /// between them, passing the day-of-week filter.
        /// </summary>
        public DateTime[] DatesInRange(DateTime from, DateTime to)
        {
            var actualFrom = from.GetMaxTime(_from);
            var actualTo = to.GetMinTime(_to);

            return actualFrom.GetDatesBetween(actualTo, _daysOfWeek).ToArray();
        }

        /// <summary>
        /// Starting from the period containing from, columns advance one period at a time while the
        /// start is not after to. Example: from a Wednesday to the following Tuesday with Week and
        /// Monday as first day gives two columns, the Monday before from and the next Monday.
        /// </summary>
        private void GenerateColumns(TotalType totalType, DateTime from, DateTime to)
        {
            if (totalType == TotalType.None)
            {
                Columns = new List<DateTime> { DateTime.MinValue };
                return;
            }

            var start = DateTime.MinValue;
            switch (totalType)
            {
                case TotalType.Day:
                    start = from;
                    break;
                case TotalType.Week:
                    start = from.GetWeekFirstDate(_firstDayOfWeek);
                    break;
                case TotalType.Month:
                    start = from.GetMonthFirstDate();
                    break;
                case TotalType.Year:
                    start = from.GetYearFirstDate();
                    break;
            }

            Columns = new List<DateTime>();
            while (start <= to)
            {
                // Only day columns are filtered by the days-of-week list; a null list keeps every
                // day, and week, month and year columns are never filtered.
                if (totalType != TotalType.Day)
                {
                    Columns.Add(start);
                }
                else if (_daysOfWeek == null || _daysOfWeek.Contains(start.DayOfWeek))
                {
                    Columns.Add(start);
                }

                switch (totalType)
                {
                    case TotalType.Day:
                        start = start.AddDays(1);
                        break;
                    case TotalType.Week:
                        start = start.AddDays(7);
                        break;
                    case TotalType.Month:
                        start = start.AddMonths(1);
                        break;
                    case TotalType.Year:
                        start = start.AddYears(1);
                        break;
                }
            }
        }

        /// <summary>
        /// Dates are mapped to the start of their period and looked up in Columns, so a date
        /// outside the generated range, or a day filtered out by days of week, yields -1.
        /// </summary>
        public int GetColumnIndex(DateTime date)
        {
            switch (_totalType)
            {
                case TotalType.None:
                    return Columns.IndexOf(DateTime.MinValue);

                case TotalType.Day:
                    return Columns.IndexOf(date);

                case TotalType.Week:
                    return Columns.IndexOf(date.GetWeekFirstDate(_firstDayOfWeek));

                case TotalType.Month:
                    return Columns.IndexOf(date.GetMonthFirstDate());

                case TotalType.Year:
                    return Columns.IndexOf(date.GetYearFirstDate());

                default:
                    throw new Exception("Column not found");
            }
        }

        /// <summary>
        /// The names line up one to one with Columns except for None, which yields a single "Total"
        /// label; Year columns are labelled by the year number, the others by their date.
        /// </summary>
        public IEnumerable<object> GetTotalsHeaderNames()
        {
            switch (_totalType)
            {
                case TotalType.None:
                    return new[] { "Total" };

                case TotalType.Day:
                case TotalType.Week:
                    return Columns.Select((a, c) => a.Date).Cast<object>().ToArray();

                case TotalType.Month:
                    return Columns.Select(a => a.Date).Cast<object>().ToArray();

                case TotalType.Year:
                    return Columns.Select((a, c) => a.Date.Year).Cast<object>().ToArray();

                default:
                    return new string[0];
            }
        }
    }
}
