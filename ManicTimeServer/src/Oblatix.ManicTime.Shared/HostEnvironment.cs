/*
 * Reads ASPNETCORE_ENVIRONMENT once, on first use: "Development" in any letter case gives
 * LocalDevelopment, and anything else, including unset, gives Server.
 */
namespace Oblatix.ManicTime.Shared;

public static class HostEnvironment
{
	public static HostEnvironmentType Type { get; } =
		string.Equals(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase)
			? HostEnvironmentType.LocalDevelopment
			: HostEnvironmentType.Server;
}
