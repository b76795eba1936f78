namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>A screenshot as the timelines report shows it: its addresses, when it was taken (web UI time) and its thumbnail's size.</summary>
public class ScreenshotViewModel
{
	public string? TimelineKey { get; set; }

	public string? FullSize { get; set; }

	public string? Thumbnail { get; set; }

	public long ScreenshotAt { get; set; }

	public long? NextScreenshotAt { get; set; }

	public long? PreviousScreenshotAt { get; set; }

	public int Width { get; set; }

	public int Height { get; set; }
}
