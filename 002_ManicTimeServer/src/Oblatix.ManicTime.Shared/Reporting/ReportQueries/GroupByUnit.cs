namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

/// <summary>What the reports put in one row (group).</summary>
public enum GroupByUnit
{
	Team,
	Person,
	PersonDevice,
	Global
}
