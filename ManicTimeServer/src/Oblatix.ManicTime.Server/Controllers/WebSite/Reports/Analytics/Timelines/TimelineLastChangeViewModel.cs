/*
 * Pairs a timeline key with its last-change value, which is kept as text.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class TimelineLastChangeViewModel
{
  public TimelineLastChangeViewModel()
  {
  }

  /// <summary>
  /// Sets both properties as given. The parameterless constructor leaves them null.
  /// </summary>
  public TimelineLastChangeViewModel(string timelineKey, string lastChange)
  {
    this.TimelineKey = timelineKey;
    this.LastChange = lastChange;
  }

  public string? TimelineKey { get; set; }
  public string? LastChange { get; set; }
}
