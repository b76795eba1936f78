/*
 * Builds the screenshot settings resource a client reads. The capture options are passed in, with
 * only Enabled taken from the settings, and each environment gets its last uploaded sequence and
 * its links.
 */
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>How a client takes and uploads screenshots, and for each of the user's environments the last sequence uploaded and its links.</summary>
public class V3ScreenshotsResource
{
	public bool Enabled { get; set; }

	public bool BlurScreenshots { get; set; }

	public int? MaxScreenshotSize { get; set; }

	public int? Quality { get; set; }

	public int? MinInterval { get; set; }

	public V3ScreenshotsEnvironmentResource[] Environments { get; set; } = Array.Empty<V3ScreenshotsEnvironmentResource>();

	public Dictionary<string, string>? Links { get; set; }

	/// <summary>
	/// Each dictionary entry becomes one environment, in the dictionary's enumeration order, and a
	/// null value leaves LastSequence null for that environment. Its upload and deleteByQuery links
	/// are built from the environment id.
	/// </summary>
	public static V3ScreenshotsResource Create(IUris uris, ScreenshotsSettings settings, bool blurScreenshots, int? maxScreenshotSize, int? quality, int? minInterval,
		Dictionary<string, long?> sequencesByEnvironmentId)
	{
		return new V3ScreenshotsResource
		{
			Enabled = settings.Enabled,
			BlurScreenshots = blurScreenshots,
			MaxScreenshotSize = maxScreenshotSize,
			Quality = quality,
			MinInterval = minInterval,
			Environments = sequencesByEnvironmentId
				.Select(a => new V3ScreenshotsEnvironmentResource
				{
					EnvironmentId = a.Key,
					LastSequence = a.Value,
					Links = new Dictionary<string, string>
					{
						["upload"] = uris.ScreenshotsEnvironment(a.Key),
						["deleteByQuery"] = uris.ScreenshotsByQuery(a.Key)
					}
				})
				.ToArray(),
			Links = new Dictionary<string, string> { ["self"] = uris.Screenshots() }
		};
	}
}
