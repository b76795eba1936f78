namespace Oblatix.ManicTime.Shared.Categories;

/// <summary>What a group in a category is: its timeline type (schema name) and the hash of its key (<see cref="Reporting.ReportHelper.CreateKeyHash"/>).</summary>
public record CategoryGroupKey(string TimelineType, string GroupKeyHash);
