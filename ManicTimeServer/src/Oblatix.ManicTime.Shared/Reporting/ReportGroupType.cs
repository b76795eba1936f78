namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>What the groups of a timeline are, after its type (<see cref="ReportGroupTypeMap"/>).</summary>
public enum ReportGroupType : byte
{
	/// <summary>
	/// Stored as a byte in ReportGroup, so the numbers must not change; 0 is no member.
	/// </summary>
	Application = 1,
	Document = 2,
	Tag = 3,

	/// <summary>Automatic tags (ManicTime/AutoTags): groups put in categories by rules.</summary>
	Category = 4,

	ComputerUsage = 5,

	/// <summary>The tag timelines, as a timesheet reads them.</summary>
	TimeSheet = 6,

	/// <summary>The tag timelines, as a shared report reads them.</summary>
	Shared = 7
}
