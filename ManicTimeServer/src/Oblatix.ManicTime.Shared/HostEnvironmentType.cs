/*
 * The two kinds of host that HostEnvironment.Type tells apart.
 */
namespace Oblatix.ManicTime.Shared;

public enum HostEnvironmentType
{
	Server,
	LocalDevelopment
}
