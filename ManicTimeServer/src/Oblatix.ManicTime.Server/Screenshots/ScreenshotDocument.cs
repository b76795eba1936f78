namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// The screenshots of a user's environment (computer): the folder they are stored in (<see cref="StorageId"/>) and the
/// sequence number of the last one uploaded.
/// </summary>
public class ScreenshotDocument
{
	public string Id { get; set; } = "";

	public string UserId { get; set; } = "";

	public string EnvironmentId { get; set; } = "";

	/// <summary>
	/// Kept for the life of the document, so every screenshot of the environment lands in the same
	/// folder.
	/// </summary>
	public string StorageId { get; set; } = "";

	public long? Sequence { get; set; }

	public DateTimeOffset? LastScreenshotTime { get; set; }

	/// <summary>
	/// One document per user and environment. Example: user "5" and environment "abc" give "5/abc".
	/// </summary>
	public static string CreateId(string userId, string environmentId)
	{
		return userId + "/" + environmentId;
	}
}
