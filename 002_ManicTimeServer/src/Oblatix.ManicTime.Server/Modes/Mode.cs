namespace Oblatix.ManicTime.Server.Modes;

/// <summary>The product mode the licence puts the server in.</summary>
public enum Mode
{
	/// <summary>No licence key has been verified.</summary>
	NoLicense
}
