namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>A tag combination as all tag timelines share it, by its key (its tags separated by ", "), with the name it is shown with (without labels); the colour hex digits without '#'.</summary>
public record ActivityReportCommonGroupList(string Key, string Name, string? Color);
