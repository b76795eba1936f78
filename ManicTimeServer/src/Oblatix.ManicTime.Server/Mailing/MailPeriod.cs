/*
 * Works out the two date ranges a periodic report mail compares: Current and Previous, each a
 * start and end date for one week, calendar month or year, chosen by the report type. By default
 * Current is the last full period before the one that holds currentDate, and Previous is the
 * period before that. forceCurrentPeriod moves both one period later, so Current becomes the
 * period that contains currentDate.
 */
using System;
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailPeriod
    {
	    public Tuple<DateTime, DateTime> Current { get; private set; }
		public Tuple<DateTime, DateTime> Previous { get; private set; }
		public MailReportType ReportType { get; private set; }

		public MailPeriod(MailReportType reportType, DateTime currentDate, DayOfWeek dayOfWeek, bool forceCurrentPeriod)
		{
			ReportType = reportType;

			switch (reportType)
			{
				case MailReportType.Annual:
					SetYearPeriod(currentDate, forceCurrentPeriod);
					break;
				case MailReportType.Monthly:
					SetMonthPeriod(currentDate, forceCurrentPeriod);
					break;
				case MailReportType.Weekly:
					SetWeekPeriod(currentDate, dayOfWeek, forceCurrentPeriod);
					break;
				default:
					// Only Annual, Monthly and Weekly are handled; any other report type fails
					// construction, and dayOfWeek is read only for Weekly.
					throw new ArgumentException("Mail type not recognized.");
	        }
        }

      
		private Tuple<DateTime, DateTime> GetWeekRange(DateTime date, DayOfWeek firstDayOfWeek)
        {
		    // The end is six days after the helper's week start, so both ends fall inside one
		    // seven-day week.
		    return Tuple.Create(SharedDateTimeHelper.GetWeekFirstDate(date, firstDayOfWeek),
			     SharedDateTimeHelper.GetWeekFirstDate(date, firstDayOfWeek).AddDays(6));
        }
        
		private void SetWeekPeriod(DateTime currentDate, DayOfWeek firstDayOfWeek, bool forceCurrentPeriod)
        {
			// Stepping back whole weeks from currentDate and then taking that date's week keeps
			// both ranges on the same week start.
			Current = GetWeekRange(currentDate.AddDays(forceCurrentPeriod ? 0 : -7), firstDayOfWeek);
			Previous = GetWeekRange(currentDate.AddDays(forceCurrentPeriod ? -7 : -14), firstDayOfWeek);
		}

		private Tuple<DateTime, DateTime> GetMonthRange(DateTime date)
        {
		    return Tuple.Create(SharedDateTimeHelper.GetMonthFirstDate(date),
                new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month)));
        }

		private void SetMonthPeriod(DateTime currentDate, bool forceCurrentPeriod)
        {
			// AddMonths clamps the day, so from day 31 of a month whose previous month has 30 days
			// it lands on day 30, still inside the wanted month.
			Current = GetMonthRange(currentDate.AddMonths(forceCurrentPeriod ? 0 : -1));
			Previous = GetMonthRange(currentDate.AddMonths(forceCurrentPeriod ? -1 : -2));
		}

		private Tuple<DateTime, DateTime> GetYearRange(DateTime date)
        {
		    return Tuple.Create(SharedDateTimeHelper.GetYearFirstDate(date), new DateTime(date.Year, 12, 31));
        }

		private void SetYearPeriod(DateTime currentDate, bool forceCurrentPeriod)
        {
			this.Current = GetYearRange(currentDate.AddYears(forceCurrentPeriod ? 0 : -1));
			this.Previous = GetYearRange(currentDate.AddYears(forceCurrentPeriod ? -1 : -2));
		}
    }
}
