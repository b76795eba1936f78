using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Invoicing.Invoices;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.TranslationServices;

/// <summary>
/// The translation in the language of the current settings scopes ("display.language"), with the texts it lacks taken from the
/// default translation ("translations.defaultTranslation"), and, when asked for, the custom invoice wording ("invoicing.translations")
/// over them. Built translations are kept until <see cref="Invalidate"/>.
/// </summary>
public class TranslationCache
{
	private readonly TranslationService _translationService;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly ConcurrentDictionary<string, Translation> _translations = new();

	public TranslationCache(TranslationService translationService, GlobalAppSettings globalAppSettings)
	{
		_translationService = translationService;
		_globalAppSettings = globalAppSettings;
	}

	public async Task<Translation> GetTranslationAsync(bool includeInvoiceTranslations = false, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("TranslationCache.GetTranslationAsync"))
		{
			var snapshot = _globalAppSettings.GetSnapshot();
			// Falls back to "en" when no default translation is set.
			var defaultLanguage = snapshot.Get<string?>("translations.defaultTranslation") ?? "en";
			var language = snapshot.GetDisplayLanguage() ?? defaultLanguage;
			var invoiceTranslations = includeInvoiceTranslations ? snapshot.GetInvoiceTranslations() : null;

			// The key holds everything the result depends on, for example "de|en|" without invoice
			// wording. Any change to one of the three parts builds a new entry.
			var key = language + "|" + defaultLanguage + "|" + invoiceTranslations?.ToJson();
			if (_translations.TryGetValue(key, out var translation))
			{
				return translation;
			}

			// The default translation is the base, so keys the language lacks keep the default
			// text. When there is no default file, this starts from an empty object.
			var content = await _translationService.GetTranslationAsync(defaultLanguage, cancellationToken).ConfigureAwait(false) ?? new JObject();
			// When the language is the default, the same file is not read and merged a second
			// time.
			if (language != defaultLanguage)
			{
				var languageContent = await _translationService.GetTranslationAsync(language, cancellationToken).ConfigureAwait(false);
				if (languageContent != null)
				{
					// The language's texts overwrite the default ones key by key. Arrays are
					// replaced whole, not merged item by item.
					content.Merge(languageContent, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
				}
			}

			// Invoice wording is applied last, so it wins over both translation files.
			foreach (var (textKey, text) in invoiceTranslations ?? new InvoiceTranslations())
			{
				SetText(content, textKey, text);
			}

			// Two callers with the same key at once each build their own translation. The one
			// written last is kept.
			return _translations[key] = new Translation(content);
		}
	}

	/// <summary>Drops the built translations, so that the next ones take changed settings.</summary>
	public void Invalidate()
	{
		_translations.Clear();
	}

	private static void SetText(JObject content, string textKey, string text)
	{
		// For "invoice.title", this walks or creates "invoice" and then sets "title". A parent
		// that is missing or is not an object is replaced by an empty object, and any text it held
		// is lost.
		var parts = textKey.Split('.');
		var current = content;
		foreach (var part in parts.Take(parts.Length - 1))
		{
			if (current[part] is not JObject child)
			{
				current[part] = child = new JObject();
			}

			current = child;
		}

		// A key without dots sets a top-level text.
		current[parts[^1]] = text;
	}
}
