using Oblatix.ManicTime.Shared.Invoicing.Invoices;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "invoicing" settings: taxes, the logo and custom invoice wording.</summary>
public static class InvoicingAppSettingsExtensions
{
	private const string TaxesKey = "invoicing.taxes";
	private const string LogoKey = "invoicing.logo";
	private const string TranslationsKey = "invoicing.translations";

	/// <summary>
	/// This getter never returns null. An unset key gives an empty array, so callers can enumerate
	/// without checking.
	/// </summary>
	public static InvoiceTax[] GetInvoiceTaxes(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<InvoiceTax[]>(TaxesKey) ?? Array.Empty<InvoiceTax>();

	/// <summary>
	/// The array is stored as given. Saving an empty array and reading an unset key both give no
	/// taxes.
	/// </summary>
	public static void SetInvoicingTaxes(this IGlobalAppSettingsUpdater updater, InvoiceTax[] value) =>
		updater.Update(TaxesKey, value);

	/// <summary>The uploaded logo (file name and bytes), null when there is none.</summary>
	public static InvoiceLogo? GetInvoicingLogo(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<InvoiceLogo?>(LogoKey);

	/// <summary>Saves the logo; null removes it.</summary>
	public static void SetInvoicingLogo(this IGlobalAppSettingsUpdater updater, InvoiceLogo? value) =>
		updater.Update(LogoKey, value);

	/// <summary>The custom invoice wording, null when none was saved.</summary>
	public static InvoiceTranslations? GetInvoiceTranslations(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<InvoiceTranslations?>(TranslationsKey);

	public static void SetInvoiceTranslations(this IGlobalAppSettingsUpdater updater, InvoiceTranslations value) =>
		updater.Update(TranslationsKey, value);
}
