namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

/// <summary>Which tagged time a report counts by a tag label (e.g. billable): all of it, only the time with the label, or only the time without it.</summary>
public enum TagLabelFilterType
{
	/// <summary>
	/// The numbers are given explicitly, so reordering the members keeps each one's value.
	/// </summary>
	All = 0,
	WithLabel = 1,
	WithoutLabel = 2
}
