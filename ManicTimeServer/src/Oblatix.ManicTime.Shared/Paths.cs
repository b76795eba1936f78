/*
 * Resolves relative paths against the application's base directory and returns rooted paths
 * unchanged.
 */
using System.IO;

namespace Oblatix.ManicTime.Shared;

public static class Paths
{
	public static string ApplicationDir { get; } = AppContext.BaseDirectory;

	public static string GetAbsolutePath(string path)
	{
		return Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(ApplicationDir, path));
	}
}
