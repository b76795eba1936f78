/*
 * The application version comes from the main assembly, or 0.0.0 when it has none, and as text
 * takes its first three parts, e.g. 1.2.3.
 */
using System.Reflection;

namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
	public static SystemInfo Current { get; } = new SystemInfo();

	public Version ApplicationVersion { get; } = MainAssembly.Current.GetName().Version ?? new Version(0, 0, 0);

	public string ApplicationVersionString => ApplicationVersion.ToString(3);
}
