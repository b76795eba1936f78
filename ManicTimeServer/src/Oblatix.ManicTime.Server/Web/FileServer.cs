using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>The folder of the files the server hands out (web root with its assets); <c>web.contentFolder</c>, else wwwroot beside the program.</summary>
public static class FileServer
{
	public static string ContentFolder { get; private set; } = Path.Combine(Paths.ApplicationDir, "wwwroot");

	/// <summary>
	/// Call before ContentFolder is read. A missing or empty setting keeps the current folder; a
	/// relative one is made absolute.
	/// </summary>
	public static void Initialize(GlobalAppSettings appSettings)
	{
		var folder = appSettings.GetSnapshot().Get<string?>("web.contentFolder");
		if (!string.IsNullOrEmpty(folder))
		{
			ContentFolder = Paths.GetAbsolutePath(folder);
		}
	}
}
