namespace Oblatix.ManicTime.Server.WorkFreeDays.Models;

/// <summary>The work-free days the web UI saves: all of them, replacing the saved ones.</summary>
public class SaveWorkFreeDaysDto
{
	/// <summary>
	/// Null when the request holds no days. WorkFreeDaysService.SaveAsync treats null as no days.
	/// </summary>
	public SaveWorkFreeDayDto[]? Days { get; set; }
}
