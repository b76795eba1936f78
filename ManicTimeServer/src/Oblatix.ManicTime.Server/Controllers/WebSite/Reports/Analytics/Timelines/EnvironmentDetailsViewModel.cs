/*
 * Describes one environment's device, operating system and type, its visibility and screenshot
 * flags, and the timelines that belong to it.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class EnvironmentDetailsViewModel
{
  public string? EnvironmentId { get; set; }
  public string? DeviceName { get; set; }
  public string? OperatingSystemName { get; set; }
  public string? EnvironmentType { get; set; }
  public bool IsVisible { get; set; }
  public bool HasScreenshots { get; set; }
  public TimelineDetailsViewModel[]? Timelines { get; set; }
}
