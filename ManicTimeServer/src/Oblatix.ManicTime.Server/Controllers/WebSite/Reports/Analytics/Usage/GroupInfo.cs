namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;

/// <summary>What the usage report of a group shows as its heading.</summary>
public class GroupInfo
{
	public string? Title { get; set; }
}
