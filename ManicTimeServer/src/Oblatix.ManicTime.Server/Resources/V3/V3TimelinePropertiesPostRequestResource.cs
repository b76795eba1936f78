namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>Property updates of a timeline, made on the timeline of <see cref="Timestamp"/>.</summary>
public class V3TimelinePropertiesPostRequestResource
{
	public string? Timestamp { get; set; }

	/// <summary>
	/// Defaults to an empty array, so a body without properties gives no null array.
	/// </summary>
	public V3TimelinePropertyUpdateResource[] Properties { get; set; } = Array.Empty<V3TimelinePropertyUpdateResource>();
}
