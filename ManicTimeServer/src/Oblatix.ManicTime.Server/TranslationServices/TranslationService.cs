using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.TranslationServices;

/// <summary>
/// The translation files shipped with the program: one JSON file a language in the "Translations" folder beside it,
/// named after the language's culture ("en.json"), with the texts under nested keys ("administration": { "teams": { "team": ... } }).
/// </summary>
public class TranslationService
{
	/// <summary>
	/// Resolved once per process, beside the application.
	/// </summary>
	private static readonly string TranslationsFolder = Path.Combine(Paths.ApplicationDir, "Translations");

	/// <summary>The culture names of the languages there are translation files for.</summary>
	public string[] GetLanguages()
	{
		// Drops the extension and sorts, so "de.json" and "en.json" give ["de", "en"]. A missing
		// folder gives an empty array.
		return Directory.Exists(TranslationsFolder)
			? Directory.GetFiles(TranslationsFolder, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(a => a).ToArray()!
			: Array.Empty<string>();
	}

	/// <summary>The texts of <paramref name="language"/>, null when there is no file for it.</summary>
	public async Task<JObject?> GetTranslationAsync(string language, CancellationToken cancellationToken)
	{
		// Path.GetFileName keeps only the last path segment of the language, so "../x" looks for
		// "x.json" in the folder.
		var path = Path.Combine(TranslationsFolder, Path.GetFileName(language) + ".json");
		if (!File.Exists(path))
		{
			return null;
		}

		// The file is read and parsed on every call. Invalid JSON throws here.
		return JObject.Parse(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false));
	}
}
