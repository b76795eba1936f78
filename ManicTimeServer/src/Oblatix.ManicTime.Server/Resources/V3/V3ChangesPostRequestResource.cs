namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>
/// Changes to add to a timeline's change log, made on the log whose last change is <see cref="ExpectedLastChangeId"/>
/// (null: an empty log), of a timeline of <see cref="Schema"/> and, when given, of <see cref="ExpectedEnvironmentId"/>.
/// </summary>
public class V3ChangesPostRequestResource
{
	/// <summary>
	/// Null means the changes are made on an empty change log.
	/// </summary>
	public string? ExpectedLastChangeId { get; set; }

	public string? ExpectedEnvironmentId { get; set; }

	public V3TimelineSchemaResource? Schema { get; set; }

	/// <summary>
	/// Defaults to an empty array, so a request without changes gives no null array.
	/// </summary>
	public V3ChangeResource[] Changes { get; set; } = Array.Empty<V3ChangeResource>();
}
