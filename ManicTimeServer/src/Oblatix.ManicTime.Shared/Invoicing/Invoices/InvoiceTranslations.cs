namespace Oblatix.ManicTime.Shared.Invoicing.Invoices;

/// <summary>Custom invoice wording: translation key to text.</summary>
public class InvoiceTranslations : Dictionary<string, string>
{
}
