namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.Usage;

/// <summary>An activity of a group in the usage details: whose, from which device, its group, its title and its (local) times.</summary>
public class DetailRow
{
	public string? DisplayName { get; set; }

	public string? ClientName { get; set; }

	public string? Group { get; set; }

	public string? GroupKey { get; set; }

	/// <summary>
	/// GroupType tells which kind of group Group and GroupKey name.
	/// </summary>
	public ReportGroupType GroupType { get; set; }

	public string? Title { get; set; }

	public DateTime Start { get; set; }

	public DateTime End { get; set; }
}
