using System.Globalization;
using System.IO;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Appends lines to one file a day: for <c>Logs/Commands.log</c> the lines of 2026-01-31 go to <c>Logs/Commands.2026-01-31.log</c>.
/// </summary>
public class DailyRollingFile
{
	private readonly string _filePath;
	private readonly object _syncRoot = new();

	public DailyRollingFile(string filePath)
	{
		_filePath = filePath;
	}

	public void WriteLine(string line)
	{
		// The name is worked out from local time on every write, so a new file starts at local
		// midnight.
		var path = Path.Combine(
			Path.GetDirectoryName(_filePath) ?? "",
			Path.GetFileNameWithoutExtension(_filePath) + "." + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + Path.GetExtension(_filePath));
		lock (_syncRoot)
		{
			// I/O errors reach the caller. The lock orders only writes through this instance.
			File.AppendAllText(path, line + Environment.NewLine);
		}
	}
}
