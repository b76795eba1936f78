using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Schema;

namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>A timeline schema: its type name ("ManicTime/Tags", ...).</summary>
public class V3TimelineSchemaResource
{
	public string? Name { get; set; }

	/// <summary>The schema; null for one the server does not keep.</summary>
	public TimelineSchema? CreateSchema()
	{
		// Null when Name is null or names a schema ChangeLogSchemas does not find.
		return ChangeLogSchemas.Find(Name);
	}

	public static V3TimelineSchemaResource Create(TimelineSchema schema)
	{
		// Only the type name is sent; CreateSchema finds the schema from it again.
		return new V3TimelineSchemaResource { Name = schema.Type.Name };
	}
}
