/*
 * Holds what the PDF generator needs for one invoice and derives its money totals, each rounded to
 * the currency's decimal digits. The totals are recomputed from the items on every property read.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Invoicing.Invoices;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Invoicing
{
	public class InvoicePdfViewModel
	{
		public Invoice Invoice { get; }
		public InvoiceLogo Logo { get; }
		public ReadOnlyDictionary<string, string> Translations { get; }
		public string DecimalSeparator { get; }
		public string DateFormat { get; }

		/// <summary>
		/// Each line is rounded before summing: 3 × 33.333 = 99.999 becomes 100.00 with two digits.
		/// </summary>
		public decimal Subtotal => Invoice.Items.Sum(a => Math.Round(a.Quantity * a.Rate, Invoice.Currency.DecimalDigits));
		public decimal DiscountTotal => Math.Round(Subtotal * (Invoice.Discount / 100), Invoice.Currency.DecimalDigits);
		public decimal TotalBeforeTax => Subtotal - DiscountTotal;

		/// <summary>
		/// Tax amounts are grouped by tax Id. For example, a 100.00 line at 20% gives 20.00, and
		/// with a 10% invoice discount 2.00 is taken off, leaving 18.00. Name and rate come from
		/// the group's first entry.
		/// </summary>
		public (string Name, decimal Sum, decimal Rate)[] Taxes =>
			Invoice.Items
				.Where(a => a.Taxes != null)
				.SelectMany(
					item =>
					{
						return item.Taxes.Select(
							c => (c.Id,
								c.Name,
								c.Rate,
								Math.Round(Math.Round(item.Quantity * item.Rate, Invoice.Currency.DecimalDigits) * (c.Rate / 100), Invoice.Currency.DecimalDigits)
							)
						);
					})
				.Select(a => (a.Id, a.Name, a.Rate, a.Item4))
				.GroupBy(a => a.Id)
				.Select(a => (a.FirstOrDefault().Item2, a.Sum(c => c.Item4 - Math.Round(c.Item4 * (Invoice.Discount / 100), Invoice.Currency.DecimalDigits)), a.FirstOrDefault().Item3))
				.ToArray();

		public decimal TotalSum => TotalBeforeTax + Taxes.Sum(a => a.Sum);
		public decimal AmountDue => TotalSum - Invoice.Payments.Sum(a => a.Amount);


		public InvoicePdfViewModel(Invoice invoice, InvoiceLogo logo, ReadOnlyDictionary<string, string> translations, string decimalSeparator, string dateFormat)
		{
			Invoice = invoice;
			Logo = logo;
			Translations = translations;
			DecimalSeparator = decimalSeparator;
			DateFormat = dateFormat;
		}
	}
}
