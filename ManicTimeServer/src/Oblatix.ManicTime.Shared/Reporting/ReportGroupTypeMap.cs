using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>The timeline type (schema name) of each <see cref="ReportGroupType"/>.</summary>
public static class ReportGroupTypeMap
{
	/// <summary>
	/// Tag, TimeSheet and Shared share the tag schema, so one schema maps to several types.
	/// </summary>
	private static readonly (ReportGroupType Type, string SchemaName)[] Map =
	{
		(ReportGroupType.Application, ChangeLogSchemas.Application.Type.Name),
		(ReportGroupType.Document, ChangeLogSchemas.Document.Type.Name),
		(ReportGroupType.Tag, ChangeLogSchemas.Tag.Type.Name),
		(ReportGroupType.Category, ChangeLogSchemas.AutoTag.Type.Name),
		(ReportGroupType.ComputerUsage, ChangeLogSchemas.ComputerUsage.Type.Name),
		(ReportGroupType.TimeSheet, ChangeLogSchemas.Tag.Type.Name),
		(ReportGroupType.Shared, ChangeLogSchemas.Tag.Type.Name)
	};

	public static string GetSchemaName(ReportGroupType type)
	{
		// Single throws for a type with no entry, e.g. a byte cast outside 1 to 7.
		return Map.Single(a => a.Type == type).SchemaName;
	}

	/// <summary>The group type of a timeline type; null for one whose groups the reports do not sort.</summary>
	public static ReportGroupType? GetReportGroupType(string schemaName)
	{
		// The tag schema gives Tag, the first of its three entries; an unlisted schema gives null.
		return Map.Where(a => a.SchemaName == schemaName).Select(a => (ReportGroupType?)a.Type).FirstOrDefault();
	}
}
