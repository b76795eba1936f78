/*
 * Display options of client settings; when all four are null, EnsureApplicable drops the whole
 * section.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "display" section of client settings.</summary>
public class ClientSettingsDisplayDto
{
	public string? DayStartShift { get; set; }

	public int? SnapPeriod { get; set; }

	public string? StatisticsTimeSpanFormat { get; set; }

	public string? DaySummaryTimeSpanFormat { get; set; }
}
