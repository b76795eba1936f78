/*
 * Bundles one timeline's key, type name, type display name and privacy flag with the arrays of its
 * groups and activities.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class TimelineDetailsViewModel
{
  public string? TimelineKey { get; set; }
  public string? TimelineTypeName { get; set; }
  public string? TimelineTypeDisplayName { get; set; }
  public bool IsPrivate { get; set; }

  public TimelineDetailsGroupViewModel[]? Groups { get; set; }

  public TimelineDetailsActivityViewModel[]? Activities { get; set; }
}
