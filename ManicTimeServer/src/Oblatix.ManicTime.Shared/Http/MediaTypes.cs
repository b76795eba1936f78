/*
 * Media type strings kept as constants: JSON, XML and PNG.
 */
namespace Oblatix.ManicTime.Shared.Http;

public static class MediaTypes
{
	public const string ApplicationJson = "application/json";
	public const string ApplicationXml = "application/xml";
	public const string ImagePng = "image/png";
}
