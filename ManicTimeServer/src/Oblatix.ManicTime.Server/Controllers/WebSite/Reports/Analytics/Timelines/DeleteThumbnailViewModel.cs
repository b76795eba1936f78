namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>The screenshot to delete: its timeline and its address (or file name).</summary>
public class DeleteThumbnailViewModel
{
	public string? TimelineKey { get; set; }

	public string? Image { get; set; }
}
