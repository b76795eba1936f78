namespace Oblatix.ManicTime.Server.Links;

/// <summary>The absolute links of the desktop-client API (under /api/) that resources give their clients.</summary>
public interface IUris
{
	/// <summary>
	/// Each link is absolute and built from the server's base URL by the implementation.
	/// </summary>
	string Timelines();

	string Timeline(string timelineKey);

	string TimelineChanges(string timelineKey);

	string TimelineProperties(string timelineKey);

	string Screenshots();

	string ScreenshotsEnvironment(string environmentId);

	string ScreenshotsByQuery(string environmentId);
}
