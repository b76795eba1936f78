namespace Oblatix.ManicTime.Server.Resources;

/// <summary>Screenshots to delete: those of <see cref="Sequences"/> and those up to <see cref="ToSequence"/>.</summary>
public class DeleteScreenshotsResource
{
	/// <summary>
	/// Both may be given; each adds screenshots to delete.
	/// </summary>
	public long[]? Sequences { get; set; }

	public long? ToSequence { get; set; }
}
