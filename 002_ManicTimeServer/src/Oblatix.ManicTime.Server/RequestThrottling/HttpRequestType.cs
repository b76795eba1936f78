namespace Oblatix.ManicTime.Server.RequestThrottling;

/// <summary>The kind of request a throttling rule filter matches: desktop-client API, web UI script, or other.</summary>
public enum HttpRequestType
{
	Api,
	Js,
	Other
}
