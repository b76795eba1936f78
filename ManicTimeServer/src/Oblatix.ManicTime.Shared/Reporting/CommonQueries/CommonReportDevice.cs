namespace Oblatix.ManicTime.Shared.Reporting.CommonQueries;

/// <summary>A device (environment) of a user, with the user's timelines from it.</summary>
public record CommonReportDevice(string DeviceName, CommonReportTimeline[] Timelines);
