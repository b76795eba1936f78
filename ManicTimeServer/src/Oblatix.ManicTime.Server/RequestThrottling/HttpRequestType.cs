namespace Oblatix.ManicTime.Server.RequestThrottling;

/// <summary>Who makes a request: a desktop client (the /api API), the web UI's JavaScript, or anything else (pages, files).</summary>
public enum HttpRequestType
{
	/// <summary>
	/// GetRequestType checks Api before Js, so a request that passes both checks counts as Api.
	/// </summary>
	Api,
	Js,
	Other
}
