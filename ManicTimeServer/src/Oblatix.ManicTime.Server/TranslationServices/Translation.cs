using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.TranslationServices;

/// <summary>The texts of one language: by dotted key for the server (<see cref="Mapper"/>), and as the JSON the web UI loads (<see cref="ForHttp"/>).</summary>
public class Translation
{
	public Translation(JObject content)
	{
		var texts = new Dictionary<string, string>();
		// Walks nested objects into dotted keys, so {"administration":{"teams":{"team":"Team"}}}
		// gives "administration.teams.team". Only string leaves are kept. Numbers, arrays and
		// nulls are skipped.
		AddTexts(texts, "", content);
		Mapper = new ReadOnlyDictionary<string, string>(texts);
		// The ETag is the hash of the compact JSON, quoted as HTTP ETags are, so it changes when
		// the content changes.
		ForHttp = new TranslationForHttp($"\"{content.ToString(Newtonsoft.Json.Formatting.None).GetHashAsBase64String()}\"", content);
	}

	/// <summary>Text by dotted key ("administration.teams.team").</summary>
	public ReadOnlyDictionary<string, string> Mapper { get; }

	public TranslationForHttp ForHttp { get; }

	private static void AddTexts(Dictionary<string, string> texts, string prefix, JObject content)
	{
		foreach (var property in content.Properties())
		{
			var key = prefix + property.Name;
			if (property.Value is JObject child)
			{
				AddTexts(texts, key + ".", child);
			}
			else if (property.Value.Type == JTokenType.String)
			{
				// A later property with the same dotted key overwrites an earlier one instead of
				// throwing.
				texts[key] = (string)property.Value!;
			}
		}
	}
}
