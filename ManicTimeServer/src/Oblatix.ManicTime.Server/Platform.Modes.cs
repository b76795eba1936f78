/*
 * Each Platform holds one ModeManager, which the licensing module initializes.
 */
using Oblatix.ManicTime.Server.Modes;

namespace Oblatix.ManicTime.Server;

public partial class Platform
{
	public ModeManager ModeManager { get; } = new();
}
