namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

/// <summary>
/// What the UI does with a ConnectionAction; only some of these use its Url.
/// </summary>
public enum ConnectionActionType
{
	/// <summary>Post the form's values to the action's URL.</summary>
	Save,

	/// <summary>Go to the action's URL.</summary>
	Redirect,

	/// <summary>Ask (the action's message), then post the form's values to the action's URL.</summary>
	RedirectForm,

	/// <summary>The connection is gone: drop it from the page.</summary>
	RemoveConnection,
}
