namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

/// <summary>What the reports put in one row (group), numbered as the web UI sends it.</summary>
public enum GroupByUnit
{
	/// <summary>
	/// The members are numbered by position (Global 0 to PersonDevice 3), so reordering them
	/// changes what each number from the web UI means.
	/// </summary>
	Global,
	Team,
	Person,
	PersonDevice
}
