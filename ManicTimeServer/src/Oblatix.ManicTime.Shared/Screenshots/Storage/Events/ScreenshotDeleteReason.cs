namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Events;

/// <summary>Why screenshots are deleted, as the log tells it.</summary>
public enum ScreenshotDeleteReason
{
	/// <summary>A client asked for it through the API.</summary>
	ApiCommand,

	/// <summary>The activities of the time they were taken in were deleted.</summary>
	EntityChange,

	/// <summary>Its user deleted it in the web UI.</summary>
	UserDemand,

	/// <summary>It was taken more than "screenshots.keepDays" days ago.</summary>
	KeepDays
}
