/*
 * Describes one timeline group: its key, id, display name, billable flag, color, report group type
 * byte and icon hash.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class TimelineDetailsGroupViewModel
{
  public string? Key { get; set; }
  public string? GroupId { get; set; }
  public string? DisplayName { get; set; }
  public bool IsBillable { get; set; }
  public string? Color { get; set; }
  public byte ReportGroupType { get; set; }
  public string? IconHash { get; set; }
}
