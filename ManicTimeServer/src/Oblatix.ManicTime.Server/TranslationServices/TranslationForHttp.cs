using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.TranslationServices;

/// <summary>The translation file as the web UI gets it, with the ETag that changes with its content.</summary>
public record TranslationForHttp(string ETag, JObject Content);
