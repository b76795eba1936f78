/*
 * Holds an optional timeline key and an optional array of image strings.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class EnsureThumbnailViewModel
{
  public string? TimelineKey { get; set; }
  public string[]? Images { get; set; }
}
