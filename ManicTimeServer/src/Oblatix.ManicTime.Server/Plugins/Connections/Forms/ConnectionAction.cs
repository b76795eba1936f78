namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

/// <summary>A button of a form, or what the UI does next after one: post the form to <see cref="Url"/>, go there, and so on.</summary>
public record ConnectionAction(string Title, string? Url, ConnectionActionType Type, string? Message = null);
