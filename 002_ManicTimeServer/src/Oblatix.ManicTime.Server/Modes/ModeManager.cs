namespace Oblatix.ManicTime.Server.Modes;

public class ModeManager
{
	/// <summary>
	/// Licence keys are verified by the maker's licence service, which this server does not reach, so no key is
	/// taken as verified and the server runs as it does without a licence.
	/// </summary>
	public Mode Mode => Mode.NoLicense;
}
