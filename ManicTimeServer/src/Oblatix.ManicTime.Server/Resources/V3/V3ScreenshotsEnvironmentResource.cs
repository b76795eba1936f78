namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>An environment (computer) of the user: the sequence of its last uploaded screenshot and its links.</summary>
public class V3ScreenshotsEnvironmentResource
{
	/// <summary>
	/// The upload and delete-by-query links of the entry are built from this id.
	/// </summary>
	public string EnvironmentId { get; set; } = "";

	public long? LastSequence { get; set; }

	public Dictionary<string, string>? Links { get; set; }
}
