namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>What a startup service tells the start: go on with the next service, or stop the application (a command such as addadmin is done).</summary>
public enum StartupServiceStartResult
{
	Continue,
	/// <summary>
	/// These aliases all equal Continue, so comparing with any of them is the same test. Only
	/// ExitApp differs.
	/// </summary>
	OK = Continue,
	Started = Continue,
	Skipped = Continue,
	Done = Continue,
	ExitApp
}
