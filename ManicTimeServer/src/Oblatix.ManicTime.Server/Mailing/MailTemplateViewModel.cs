/*
 * Plain view models that carry a report mail's content to its template: the top model holds
 * subject, links, day counts, period captions, grouped items and comparison tables, plus
 * translation and display colors. Only the group item computes anything, turning a usage fraction
 * into a rounded number and a formatted percent string.
 */
using System;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Mailing
{
	public class MailTemplateGroupViewModel
    {
		public MailTemplateGroupItemViewModel[] Items { get; set; }
		public string Url { get; set; }
		public string Name { get; set; }
	}

	public class MailTemplateGroupItemViewModel
    {
		public string DisplayName { get; set; }
		public string DisplayValue { get; set; }
		public double Percentage { get; set; }

	    /// <summary>
	    /// Needed for object-initializer construction alongside the mapping constructor.
	    /// </summary>
	    public MailTemplateGroupItemViewModel()
	    {
	    }

		public MailTemplateGroupItemViewModel(Controllers.WebSite.Reports.Analytics.Usage.GroupReportViewModel groupReportItem, string decimalSeparator)
		{
			DisplayName = groupReportItem.DisplayName;
			// A new NumberFormatInfo uses invariant settings, so only the decimal separator passed
			// in by the caller differs.
			var format = new System.Globalization.NumberFormatInfo();
			format.NumberDecimalSeparator = decimalSeparator;
            // HourPercentage is used as a fraction: 0.1234 gives Percentage 12 and, with a comma
            // separator, DisplayValue 12,3%.
            Percentage = Convert.ToInt32((groupReportItem.HourPercentage) * 100);
			DisplayValue = ((groupReportItem.HourPercentage) * 100).ToString("0.0", format) + "%";
		}
	}

	public class MailTemplateTableViewModel
    {
		public string Title { get; set; }
		public string TitleUrl { get; set; }
		public MailTemplatePeriodText Period { get; set; }
		public MailTemplateTableRowViewModel[] Rows { get; set; }
	    public int Order { get; set; }

	    /// <summary>
	    /// Starts true, so a table keeps trends unless a caller sets this false.
	    /// </summary>
	    public bool TrendEnabled { get; set; } = true;
    }

	public class MailTemplateTableRowViewModel
    {
		public string Title { get; set; }
		public string Subtitle { get; set; }
		public string Current { get; set; }
		public string[] CurrentSubInfo { get; set; }
	    public bool? CurrentOk { get; set; }
		public string CurrentUrl { get; set; }
		public string Previous { get; set; }
		public string[] PreviousSubInfo { get; set; }
		public string PreviousUrl { get; set; }
	    public bool? PreviousOk { get; set; }
		public string Trend { get; set; }
		public bool TrendOk { get; set; }
		public string TrendSubInfo { get; set; }
	    public bool AlignVertical { get; set; }
	    public int Order { get; set; }
    }

	public class MailTemplatePeriodText
    {
		public string InThisPeriod { get; set; }
		public string ThisPeriod { get; set; }
		public string PreviousPeriod { get; set; }
	}

	public class MailTemplateViewModel : IMailTemplateViewModel
	{
		public string Subject { get; set; }
		public string ServerUrl { get; set; }
		public string DashboardUrl { get; set; }
		public string Title { get; set; }
		public string Subtitle { get; set; }
        public int WorkTotalDays { get; set; }
		public int WeekendDays { get; set; }
        public int WorkFreeDays { get; set; }
		public MailTemplatePeriodText Period { get; set; }
		public MailTemplateGroupViewModel[] Groups { get; set; }
		public MailTemplateTableViewModel[] Tables { get; set; }
		/// <summary>
		/// NoValueCaption and WarningColor are public fields and can be changed per instance, while
		/// OkColor is fixed.
		/// </summary>
		public string NoValueCaption = "N/A";
		public string OkColor { get; } = "#46a800";
		public string WarningColor = "#da2929";
		public Translation Translation { get; set; }
    	/// <summary>
    	/// Read-only, so every instance selects the same template.
    	/// </summary>
    	public string TemplateName { get; } = "MailTemplate";
    }
}
