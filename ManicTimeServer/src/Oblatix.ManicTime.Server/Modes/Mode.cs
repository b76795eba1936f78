using Oblatix.ManicTime.Server.Settings;

namespace Oblatix.ManicTime.Server.Modes;

/// <summary>The product mode the licence puts the server in: the licence the server holds, verified, or none.</summary>
public sealed record Mode(ServerLicense? License)
{
	/// <summary>No licence key has been verified.</summary>
	public static readonly Mode NoLicense = new(License: null);
}
