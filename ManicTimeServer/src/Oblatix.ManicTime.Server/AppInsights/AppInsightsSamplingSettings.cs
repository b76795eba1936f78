/*
 * Holds the bound sampling options: the percentage, type exclusions, category prefixes and a
 * minimum trace severity.
 */
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.ManicTime.Server.AppInsights
{
	public class AppInsightsSamplingSettings
	{
		public double? Percentage { get; set; }
		public string[] ExcludedTypes { get; set; }
		public string[] ExcludedCategories { get; set; }
		public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
	}
}
