/*
 * Active-time settings with defaults of computer-usage source, all tag types and no tags. A copy
 * constructor is also provided.
 */
using System;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Settings;

public class ServerActiveTimeSettings
{
	public ActiveTimeSource Source { get; set; }
	public ActiveTagsType Type { get; set; }
	public string[] Tags { get; set; }

	public ServerActiveTimeSettings() {
		Source = ActiveTimeSource.ComputerUsage;
		Type = ActiveTagsType.All;
		Tags = Array.Empty<string>();
	}

	/// <summary>
	/// Copies the Tags array reference, so the copy and the original share one array.
	/// </summary>
	public ServerActiveTimeSettings(ServerActiveTimeSettings original)
	{
		Source = original.Source;
		Type = original.Type;
		Tags = original.Tags;
	}
}
