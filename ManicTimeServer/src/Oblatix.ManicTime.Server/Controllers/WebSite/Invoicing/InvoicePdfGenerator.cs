/*
 * Renders an invoice view model into A4 PDF bytes with iTextSharp in three passes. First the
 * invoice is drawn. Then every page is re-imported so that "page/total" numbers can be added.
 * Finally the result is stamped with title, author and subject metadata. Drawing uses absolute
 * coordinates, with y measured up from the page bottom. Each section writer takes the y where the
 * previous section stopped and returns where it ended, so the sections must run in order from the
 * logo down to the notes. Items, totals and notes are first laid out with simulate set, which
 * measures them without drawing, and a new page starts when the measured end reaches
 * LastWritePosition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Invoicing.Invoices;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Invoicing
{
	public static class InvoicePdfGenerator
	{
		/// <summary>
		/// Vertical gap between a rule and the text baseline that follows it.
		/// </summary>
		private const float DefaultLineAfterMargin = 15f;

		/// <summary>
		/// Vertical gap between a text baseline and a rule drawn beneath it; for example, the item
		/// header rule sits 8 points under the header text.
		/// </summary>
		private const float DefaultLineBeforeMargin = 8f;

		/// <summary>
		/// Baseline-to-baseline step between invoice items and between totals rows.
		/// </summary>
		private const float DefaultItemsSpacing = 20f;

		private const float HeaderAfterLineMargin = 15f;
		private const float HeaderBeforeLineMargin = 8f;

		private const float ItemsAfterLineMargin = 15f;
		private const float ItemsSpacing = 20f;
		private const float ItemsBeforeLineMargin = 8f;

		private const float TotalsAfterLineMargin = 15f;
		private const float TotalsItemsSpacing = 20f;
		private const float TotalsBeforeLineMargin = 8f;

		private const float LineAfterBilledToMargin = 15f;

		private const float DescriptionAndNotesMargin = 3f;

		/// <summary>
		/// Point size of the regular and bold fonts; item notes use ItemNotesTextSize instead.
		/// </summary>
		private const int TextSize = 11;
		private const float DescriptionMargin = 14f;
		/// <summary>
		/// Width of the item notes column measured from MinWriteX, so notes wrap before x = 470.
		/// </summary>
		private const float ItemNotesLineMaxLength = 440f;
		private const float NotesLineMaxLength = 440f;
		private const float ItemNotesTextSize = 8f;
		/// <summary>
		/// Baseline step between consecutive single rows, such as address rows and invoice data
		/// rows.
		/// </summary>
		private const float DefaultLineSpacing = 15f;
		private const float ItemNotesMargin = 10f;
		private const float MinX = 15f;
		/// <summary>
		/// Left edge of written content at 30 points, while rules start further left at MinX.
		/// </summary>
		private static readonly float MinWriteX = MinX + 15f;
		/// <summary>
		/// Right end of every horizontal rule; an A4 page is about 595 points wide.
		/// </summary>
		private const float MaxX = 580f;
		private const float LastWritePosition = 90f; // roughly the bottom of the page
		private const float ItemTagMaxLength = 200f;
		private const float ItemTaxMaxLength = 90f;
		private const float DescriptionAndTaxSameHeightAsNumbersMargin = 14f;
		/// <summary>
		/// Tax names occupy x from MinWriteX + 210 to MinWriteX + 300 (240 to 330) and are
		/// right-aligned, so they end under the tax header.
		/// </summary>
		private const float ItemTaxStartX = 210f;
		private const float DefaultTopMargin = 780f;
		private const float FromTopMargin = 815f;
		/// <summary>
		/// The y at which content restarts on every page opened by CreateNewPage.
		/// </summary>
		private const float StartTopMargin = DefaultTopMargin;
		private const float StartBillToTopMargin = 690f;
		private const float FromLeftMargin = 305f;
		private const float InvoiceDataNamesLeftMargin = 305f;
		/// <summary>
		/// Right edge of the invoice data values, which are right-aligned at x = 475 while their
		/// labels start at 305.
		/// </summary>
		private const float InvoiceDataValuesLeftMargin = 475f;

		private const float BilledToLeftMargin = 45f;
		/// <summary>
		/// Right edge of the amounts in the totals block, matching the item amount column at
		/// MinWriteX + 540 = 570.
		/// </summary>
		private const float AmountAndSubtotalLeftMargin = 570f;

		private const float NotesAfterTotalsMargin = 60f;

		/// <summary>
		/// Offsets added to MinWriteX to give the right edges of the item columns: tax at 330,
		/// quantity at 390, rate at 470 and amount at 570.
		/// </summary>
		private const float ItemTaxHeaderAdditionalLeftMargin = 300f;
		private const float ItemQuantityAdditionalLeftMargin = 360f;
		private const float ItemRateAdditionalLeftMargin = 440f;
		private const float ItemAmountAdditionalLeftMargin = 540f;

		public static byte[] CreatePdf(InvoicePdfViewModel invoicePdfViewModel)
		{
			// Page numbers are added only after all pages exist, because the total count is known
			// only then, and metadata is stamped last onto the final bytes.
			NumberFormatInfo numberFormat = CreateNumberFormat(invoicePdfViewModel);
			byte[] pdfBytes = WritePdf(invoicePdfViewModel, numberFormat);
			byte[] pdfWithPageNumberBytes = AddPageNumber(pdfBytes);
			return CreateMetadata(pdfWithPageNumberBytes);
		}

		private static NumberFormatInfo CreateNumberFormat(InvoicePdfViewModel viewModel)
		{
			// Starts from a clone of the invariant format so the shared read-only instance stays
			// untouched, then replaces separators, digits and symbol with the invoice currency
			// settings.
			NumberFormatInfo numberFormat = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
			// The empty group separator keeps plain numbers ungrouped: with "," as the decimal
			// separator, 1234.5 formatted with "##,##0.##" gives "1234,5".
			numberFormat.NumberGroupSeparator = "";
			numberFormat.NumberDecimalSeparator = viewModel.DecimalSeparator;
			numberFormat.NumberDecimalDigits = viewModel.Invoice.Currency.DecimalDigits;
			numberFormat.CurrencyDecimalSeparator = viewModel.DecimalSeparator;
			numberFormat.CurrencyDecimalDigits = viewModel.Invoice.Currency.DecimalDigits;
			// Currency values are grouped: with symbol "€", separator "," and 2 digits, 1234.5
			// formatted with "C" gives "1 234,50 €" when the sign is on the right.
			numberFormat.CurrencyGroupSeparator = " ";
			numberFormat.CurrencySymbol = viewModel.Invoice.Currency.Symbol;
			// Positive pattern 3 is "n $" and 2 is "$ n"; negative pattern 8 is "-n $" and 2 is
			// "$-n". The symbol therefore sits on the chosen side, separated by a space.
			numberFormat.CurrencyPositivePattern = viewModel.Invoice.CurrencySignPositionRight ? 3 : 2;
			numberFormat.CurrencyNegativePattern = viewModel.Invoice.CurrencySignPositionRight ? 8 : 2;
			return numberFormat;
		}

		private static byte[] CreateMetadata(byte[] pdfBytes)
		{
			using MemoryStream stream = new();
			PdfReader reader = new(pdfBytes);
			PdfStamper pdfStamper = new(reader, stream);
			// The existing info dictionary is reused, so other entries are kept and only these
			// three keys are overwritten.
			var info = reader.Info;
			info["Title"] = "ManicTime Invoice";
			info["Author"] = "ManicTime";
			info["Subject"] = "ManicTime Invoice";
			pdfStamper.MoreInfo = info;
			// The stamper must be closed before ToArray so that its output is fully written;
			// MemoryStream.ToArray still returns the bytes after the stream is closed.
			pdfStamper.Close();
			reader.Close();
			stream.Close();
			return stream.ToArray();
		}

		private static byte[] WritePdf(InvoicePdfViewModel viewModel, NumberFormatInfo numberFormat)
		{
			var fontFilePath = Paths.GetAbsolutePath(Path.Combine("Fonts", "Roboto-Light.ttf"));
			// The font file is loaded from the application's Fonts folder and embedded (third
			// argument), and text is encoded as Windows-1252.
			var baseFont = BaseFont.CreateFont(fontFilePath, BaseFont.CP1252, true);
			Font basicFont = new(baseFont, TextSize, Font.NORMAL, BaseColor.Black);
			Font basicFontSmall = new(baseFont, ItemNotesTextSize, Font.NORMAL, BaseColor.Black);
			Font basicFontBold = new(baseFont, TextSize, Font.BOLD, BaseColor.Black);
			Document document = new(PageSize.A4);


			using MemoryStream output = new();
			// Content is drawn through DirectContent at absolute positions rather than added as
			// flowing elements, so page breaks come only from CreateNewPage.
			PdfWriter writer = PdfWriter.GetInstance(document, output);
			document.Open();
			PdfContentByte outputWriter = writer.DirectContent;
			WriteLogoAndFrom(outputWriter, viewModel.Logo, viewModel.Invoice.From, basicFont);
			// The returned y is threaded through the sections: below the bill-to and invoice data
			// blocks, then below the items' closing rule, then at the totals' final rule.
			var additionalSpaceForInvoiceData = WriteToAndInvoiceData(outputWriter, viewModel.Invoice, viewModel.Translations, viewModel.DateFormat, basicFont, basicFontBold);
			additionalSpaceForInvoiceData = WriteItemsHeaderAndItems(outputWriter, document, viewModel.Invoice, viewModel.Translations, numberFormat, additionalSpaceForInvoiceData, basicFont, basicFontSmall);
			additionalSpaceForInvoiceData = WriteTotals(outputWriter, document, viewModel, viewModel.Translations, numberFormat, additionalSpaceForInvoiceData, basicFontBold, basicFont);
			WriteNotes(outputWriter, document, viewModel.Invoice.Notes, additionalSpaceForInvoiceData, basicFont);
			// The document is closed before the writer and before the stream is read, since
			// closing finishes the last page.
			document.Close();
			writer.Close();
			return output.ToArray();
		}

		/// <summary>
		/// Writes logo and from
		/// </summary>
		private static void WriteLogoAndFrom(PdfContentByte outputWriter, InvoiceLogo logo, string from, Font basicFont)
		{
			// Starting point
			var last = FromTopMargin;

			// There is a gap
			last -= DefaultLineAfterMargin;

			// Draw logo
			if (logo != null)
			{
				Image image = Image.GetInstance(logo.FileContents);
				// Only logos larger than 170 by 70 points are shrunk, keeping their aspect ratio;
				// smaller ones keep their size.
				if (image.PlainWidth > 170 || image.PlainHeight > 70)
				{
					image.ScaleToFit(170, 70);
				}

				// With last = 800, imgY = 808 - PlainHeight, so the logo's top edge sits 8 points
				// above the first from row; a 70-point-high logo spans y 738 to 808.
				var imgY = last - (image.PlainHeight) + 11 - 3;
				image.SetAbsolutePosition(MinWriteX, imgY);

				outputWriter.AddImage(image);
			}

			// Draw from
			foreach (string row in from.Split("\n"))
			{
				// One row is printed per "\n"-separated line at x = 305, starting at y = 800.
				WriteTextAlignedLeft(outputWriter, row, basicFont, FromLeftMargin, last);
				last -= DefaultLineSpacing;
			}
		}

		// ReSharper disable once TooManyArguments
		private static float WriteToAndInvoiceData(PdfContentByte outputWriter, Invoice invoice, ReadOnlyDictionary<string, string> translations, string dateFormat, Font basicFont, Font basicFontBold)
		{
			// Invoice data labels go at x = 305 with values right-aligned at 475, while the
			// bill-to block starts at x = 45; both start at y = 690, below a rule at 705.
			var currentX = InvoiceDataNamesLeftMargin;
			var currentY = 705f;

			WriteLine(outputWriter, MinX, currentY);
			currentY = StartBillToTopMargin;

			WriteTextAlignedLeft(outputWriter, $"{translations.GetValueOrDefault("invoicing.invoiceNumber")}:", basicFont, currentX, currentY);
			WriteTextAlignedRight(outputWriter, invoice.InvoiceNumber, basicFontBold, InvoiceDataValuesLeftMargin, currentY);
			currentY -= DefaultLineSpacing;

			// The reference row appears only when Reference is non-null, which shifts the date
			// rows down by 15.
			if (invoice.Reference != null)
			{
				WriteTextAlignedLeft(outputWriter, $"{translations.GetValueOrDefault("invoicing.reference")}:", basicFont, currentX, currentY);
				WriteTextAlignedRight(outputWriter, invoice.Reference, basicFontBold, InvoiceDataValuesLeftMargin, currentY);
				currentY -= DefaultLineSpacing;
			}

			WriteTextAlignedLeft(outputWriter, $"{translations.GetValueOrDefault("invoicing.invoiceDate")}:", basicFont, currentX, currentY);
			WriteTextAlignedRight(outputWriter, invoice.InvoiceDate.ToString(dateFormat), basicFontBold, InvoiceDataValuesLeftMargin, currentY);
			currentY -= DefaultLineSpacing;

			WriteTextAlignedLeft(outputWriter, $"{translations.GetValueOrDefault("invoicing.dueDate")}:", basicFont, currentX, currentY);
			WriteTextAlignedRight(outputWriter, invoice.DueDate.ToString(dateFormat), basicFontBold, InvoiceDataValuesLeftMargin, currentY);
			// The last data row is followed by a 20-point gap, and this y is kept as the bottom of
			// the right-hand column.
			currentY -= DefaultItemsSpacing;
			var additionalSpaceForInvoiceData = currentY;

			// Skip data
			currentY = StartBillToTopMargin;
			currentX = BilledToLeftMargin;

			// Bill to
			WriteTextAlignedLeft(outputWriter, $"{translations.GetValueOrDefault("invoicing.billTo")}:", basicFont, currentX, currentY);

			// Null-conditional access turns a missing client into "\n", which still yields two
			// empty rows; an address containing newlines yields one row per line.
			var client = $"{invoice.Client?.Name}\n{invoice.Client?.Address}";
			var clientLines = client.Split("\n");
			currentY -= DefaultLineSpacing;
			foreach (string row in clientLines)
			{
				WriteTextAlignedLeft(outputWriter, row, basicFontBold, currentX, currentY);
				currentY -= DefaultLineSpacing;
			}

			// The result follows whichever column reaches lower. Trace with no reference: data
			// rows at 690, 675 and 660 give 640; the bill-to heading at 690 plus name and one
			// address row at 675 and 660 give 645; Min is 640, and adding 15 returns 655.
			currentY = Math.Min(currentY, additionalSpaceForInvoiceData);
			currentY += DefaultLineSpacing;
			return currentY;
		}

		private static float WriteItemsHeaderAndItems(PdfContentByte outputWriter, Document document, Invoice invoice, ReadOnlyDictionary<string, string> translations, NumberFormatInfo numberFormat, float currentY, Font basicFont, Font basicFontSmall)
		{
			// From 655, the rule is drawn at 640 and the headers at 625.
			currentY -= DefaultLineSpacing;
			WriteLine(outputWriter, MinX, currentY);
			currentY -= DefaultLineSpacing;
			var originalX = MinWriteX;
			// The tax column header is shown when any item has at least one tax; a null Taxes
			// array counts as none.
			var hasTaxes = invoice.Items.Any(item => item.Taxes?.Length > 0);

			// Write header
			currentY = WriteItemHeaders(outputWriter, translations, hasTaxes, basicFont, originalX, currentY);

			// Write items
			foreach (var item in invoice.Items)
			{
				var startHeightForItem = currentY;

				// Write dummy to calculate size
				var afterDummy = WriteItemEntry(outputWriter, originalX, currentY, basicFont, basicFontSmall, item, numberFormat, true);
				if (afterDummy <= LastWritePosition)
				{
					currentY += DefaultItemsSpacing;
					// The previous item ended at currentY + 20, so this closing rule sits 12
					// points below it, matching the rule drawn after the loop.
					WriteLine(outputWriter, MinX, currentY - DefaultLineBeforeMargin);
					currentY = CreateNewPage(document);
					currentY = WriteItemHeaders(outputWriter, translations, hasTaxes, basicFont, originalX, currentY);
				}

				// Write actual
				currentY = WriteItemEntry(outputWriter, originalX, currentY, basicFont, basicFontSmall, item, numberFormat, false);
				currentY -= DefaultItemsSpacing;
			}


			// The last gap is undone and the closing rule is drawn 8 points under the last item;
			// if that rule is already at or below LastWritePosition, the totals start on a new
			// page.
			currentY += DefaultItemsSpacing;
			currentY -= DefaultLineBeforeMargin;
			WriteLine(outputWriter, MinX, currentY);
			if (currentY <= LastWritePosition)
			{
				currentY = CreateNewPage(document);
			}

			return currentY;
		}

		/// <summary>
		/// Header labels use the same x positions as the item values: description left-aligned at
		/// originalX, the rest right-aligned at their column edges. Returns the y 23 points below
		/// the header baseline (8 to the rule, then 15).
		/// </summary>
		private static float WriteItemHeaders(PdfContentByte outputWriter, ReadOnlyDictionary<string, string> translations, bool hasTaxes, Font basicFont, float originalX, float currentY)
		{
			WriteTextAlignedLeft(outputWriter, translations.GetValueOrDefault("description"), basicFont, originalX, currentY);

			if (hasTaxes)
			{
				WriteTextAlignedRight(outputWriter, translations.GetValueOrDefault("invoicing.taxName"), basicFont, originalX + ItemTaxHeaderAdditionalLeftMargin, currentY);
			}

			WriteTextAlignedRight(outputWriter, translations.GetValueOrDefault("invoicing.quantity"), basicFont, originalX + ItemQuantityAdditionalLeftMargin, currentY);
			WriteTextAlignedRight(outputWriter, translations.GetValueOrDefault("invoicing.rate"), basicFont, originalX + ItemRateAdditionalLeftMargin, currentY);
			WriteTextAlignedRight(outputWriter, translations.GetValueOrDefault("invoicing.amount"), basicFont, originalX + ItemAmountAdditionalLeftMargin, currentY);
			currentY -= DefaultLineBeforeMargin;
			WriteLine(outputWriter, MinX, currentY);
			currentY -= DefaultLineSpacing;
			return currentY;
		}

		/// <summary>
		/// Lays out one item identically whether measuring or drawing, so the simulated y matches
		/// the real one; returns the y below the item's notes.
		/// </summary>
		private static float WriteItemEntry(
			PdfContentByte outputWriter,
			float originalX,
			float currentY,
			Font basicFont,
			Font basicFontSmall,
			InvoiceItem item,
			NumberFormatInfo numberFormat,
			bool simulate)
		{
			// Description
			ColumnText description = new(outputWriter);
			Phrase descriptionText = new(item.Name, basicFont);
			// The column top is currentY + 14 with 14-point leading, so the first description
			// baseline falls on currentY, level with quantity, rate and amount; long names wrap
			// within 200 points, and the bottom of 0 lets the column reach the page foot.
			description.SetSimpleColumn(descriptionText, originalX, currentY + DescriptionMargin, originalX + ItemTagMaxLength, 0f, DescriptionMargin, Element.ALIGN_LEFT);
			description.Go(simulate);
			// YLine is the y after the last laid-out line, used as the bottom of the description.
			var descriptionHeight = description.YLine;

			// Tax names
			var taxHeight = 10000f;
			if (item.Taxes?.Length > 0)
			{
				ColumnText taxNames = new(outputWriter);
				Phrase taxNamesText = new(string.Join(", ", item.Taxes?.Select(tax => tax.Name.ToString())) ?? "", basicFont);
				taxNames.SetSimpleColumn(taxNamesText, originalX + ItemTaxStartX, currentY + DescriptionMargin, originalX + ItemTaxStartX + ItemTaxMaxLength, 0f, DescriptionMargin, Element.ALIGN_RIGHT);
				taxNames.Go(simulate);
				taxHeight = taxNames.YLine;
			}

			// Write rest of texts
			if (!simulate)
			{
				WriteTextAlignedRight(outputWriter, item.Quantity.ToString("##,##0.##", numberFormat), basicFont, originalX + ItemQuantityAdditionalLeftMargin, currentY);
				WriteTextAlignedRight(outputWriter, item.Rate.ToString("C", numberFormat), basicFont, originalX + ItemRateAdditionalLeftMargin, currentY);
				WriteTextAlignedRight(outputWriter, (item.Rate * item.Quantity).ToString("C", numberFormat), basicFont, originalX + ItemAmountAdditionalLeftMargin, currentY);
			}

			// Takes the lowest of the description bottom, the tax names bottom and the row's own
			// y, then leaves a 3-point gap before the notes.
			currentY = Math.Min(Math.Min(descriptionHeight, taxHeight), currentY);
			currentY -= DescriptionAndNotesMargin;

			ColumnText notes = new(outputWriter);
			Phrase notesText = new(item.Notes, basicFontSmall);
			// Notes use the 8-point font with 10-point leading over a 440-point width, with their
			// column top at the given y.
			notes.SetSimpleColumn(notesText, originalX, currentY, originalX + ItemNotesLineMaxLength, 0f, ItemNotesMargin, Element.ALIGN_LEFT);
			notes.Go(simulate);
			currentY = notes.YLine;
			return currentY;
		}

		private static float WriteTotals(PdfContentByte outputWriter, Document document, InvoicePdfViewModel invoice, ReadOnlyDictionary<string, string> translations, NumberFormatInfo numberFormat, float currentY, Font basicFontBold, Font basicFont)
		{
			// Should not leave this page when doing a simulate
			currentY -= DefaultLineSpacing;
			// Totals are measured at x = 350 and, if they would end at or below LastWritePosition,
			// moved as a whole to the top of a new page rather than split.
			var dummyY = DoWriteTotals(outputWriter, invoice, translations, numberFormat, 350, currentY, basicFontBold, basicFont, true);
			if (dummyY <= LastWritePosition)
			{
				currentY = CreateNewPage(document);
			}

			// Write actual content
			currentY = DoWriteTotals(outputWriter, invoice, translations, numberFormat, 350, currentY, basicFontBold, basicFont, false);

			return currentY;
		}

		/// <summary>
		/// Must use same function to check when to go to new page and actual write. This is to keep track of how long we should wait before creating a new page.
		/// </summary>
		public static float DoWriteTotals(PdfContentByte cb, InvoicePdfViewModel invoice, ReadOnlyDictionary<string, string> translations, NumberFormatInfo numberFormat, float currentX, float currentY, Font fontBold, Font font, bool simulate)
		{
			// Amounts are right-aligned at x = 570, while labels start at the passed currentX.
			var originalX = AmountAndSubtotalLeftMargin;

			WriteTextAlignedLeft(cb, $"{translations.GetValueOrDefault("invoicing.subtotal")}:", font, currentX, currentY, simulate);
			WriteTextAlignedRight(cb, invoice.Subtotal.ToString("C", numberFormat), font, originalX, currentY, simulate);
			currentY -= DefaultItemsSpacing;

			// The discount row appears only when the rounded discount amount is non-zero, and its
			// amount gets a literal minus sign.
			if (invoice.DiscountTotal != 0)
			{
				WriteTextAlignedLeft(cb, $"{translations.GetValueOrDefault("invoicing.discount")} ({invoice.Invoice.Discount}%):", font, currentX, currentY, simulate);
				WriteTextAlignedRight(cb, "-" + invoice.DiscountTotal.ToString("C", numberFormat), font, originalX, currentY, simulate);
				currentY -= DefaultItemsSpacing;
			}

			// The pre-tax total and one row per aggregated tax appear only when the view model
			// yields any taxes.
			if (invoice.Taxes?.Length > 0)
			{
				WriteTextAlignedLeft(cb, $"{translations.GetValueOrDefault("invoicing.totalBeforeTax")}:", font, currentX, currentY, simulate);
				WriteTextAlignedRight(cb, invoice.TotalBeforeTax.ToString("C", numberFormat), font, originalX, currentY, simulate);
				currentY -= DefaultItemsSpacing;

				foreach ((string name, decimal sum, decimal rate) in invoice.Taxes)
				{
					WriteTextAlignedLeft(cb, $"{name}:", font, currentX, currentY, simulate);
					WriteTextAlignedRight(cb, sum.ToString("C", numberFormat), font, originalX, currentY, simulate);
					currentY -= DefaultItemsSpacing;
				}
			}

			// As in the items block, the last 20-point step is undone so the rule sits 8 points
			// below the last row; the bold total follows 15 points lower, with another rule 8
			// points under it.
			currentY += DefaultItemsSpacing;
			currentY -= DefaultLineBeforeMargin;
			WriteLine(cb, currentX, currentY, simulate);
			currentY -= DefaultLineAfterMargin;

			WriteTextAlignedLeft(cb, $"{translations.GetValueOrDefault("invoicing.total")}:", fontBold, currentX, currentY, simulate);
			WriteTextAlignedRight(cb, invoice.TotalSum.ToString("C", numberFormat), fontBold, originalX, currentY, simulate);
			currentY -= DefaultLineBeforeMargin;
			WriteLine(cb, currentX, currentY, simulate);

			// The returned y is the height of the final rule, which WriteNotes measures from.
			return currentY;
		}

		private static void WriteNotes(PdfContentByte outputWriter, Document document, string notes, float currentY, Font basicFont)
		{
			// Notes start 60 points below the totals' final rule.
			currentY -= (NotesAfterTotalsMargin);

			var dummyCurrentY = DoWriteNotes(outputWriter, notes, currentY, basicFont, true);
			// Here the page changes only when the simulated end is strictly below
			// LastWritePosition; the notes are then drawn from y = 780.
			if (dummyCurrentY < LastWritePosition)
			{
				currentY = CreateNewPage(document);
			}

			DoWriteNotes(outputWriter, notes, currentY, basicFont);
		}

		private static float DoWriteNotes(PdfContentByte outputWriter, string notes, float currentY, Font basicFont, bool simulate = false)
		{
			var originalX = MinWriteX;

			ColumnText notesMultiline = new(outputWriter);
			Phrase notesText = new(notes, basicFont);
			// The notes column starts at x = 30, is 440 points wide and uses 14-point leading in
			// the regular font.
			notesMultiline.SetSimpleColumn(notesText, originalX, currentY, originalX + NotesLineMaxLength, 0f, DescriptionMargin, Element.ALIGN_LEFT);
			notesMultiline.Go(simulate);

			return notesMultiline.YLine;
		}

		private static byte[] AddPageNumber(byte[] pdfBytes)
		{
			// The page number font is loaded through FontFactory by file path at 10 points.
			Font font = FontFactory.GetFont(Paths.GetAbsolutePath(Path.Combine("Fonts", "Roboto-Light.ttf")), 10, BaseColor.Black);

			using var stream = new MemoryStream();

			var reader = new PdfReader(pdfBytes);
			// All pages of the new document take the size of page 1.
			var pageSize = reader.GetPageSize(1);
			var document = new Document(pageSize, 50, 50, 50, 50);
			PdfWriter writer = PdfWriter.GetInstance(document, stream);
			document.Open();
			PdfContentByte cb = writer.DirectContent;

			var n = reader.NumberOfPages;
			// A single page is copied without a number; with two or more pages, each gets "j/n",
			// for example "2/3", left-aligned at x = 300, y = 40.
			switch (n)
			{
				case < 2:
					// Write content 1
					document.NewPage();
					var page1 = writer.GetImportedPage(reader, 1);
					// Imported pages are drawn at the origin, so original positions are unchanged.
					cb.AddTemplate(page1, 0, 0);
					document.Close();
					return stream.ToArray();
				default:
					for (var j = 1; j <= n; j++)
					{
						document.NewPage();
						var page = writer.GetImportedPage(reader, j);
						cb.AddTemplate(page, 0, 0);
						WriteTextAlignedLeft(cb, $"{j}/{n}", font, ItemTaxHeaderAdditionalLeftMargin, 40);
					}

					document.Close();
					return stream.ToArray();
			}
		}

		/// <summary>
		/// Draws a light grey hairline (width 0) from x to MaxX at height y; it does nothing when
		/// simulating, so one call sequence can serve both the measuring and the drawing pass.
		/// </summary>
		private static void WriteLine(PdfContentByte cb, float x, float y, bool simulate = false)
		{
			if (simulate)
			{
				return;
			}

			cb.SetLineWidth(0);
			cb.SetColorStroke(BaseColor.LightGray);
			cb.MoveTo(x, y);
			cb.LineTo(MaxX, y);
			cb.Stroke();
		}

		/// <summary>
		/// Returns the y where content restarts (780), so callers can assign it directly.
		/// </summary>
		private static float CreateNewPage(Document document)
		{
			document.NewPage();
			return StartTopMargin;
		}

		/// <summary>
		/// Both text helpers draw a single unwrapped line at a fixed point and skip drawing when
		/// simulating; x is the left end here and the right end in WriteTextAlignedRight.
		/// </summary>
		private static void WriteTextAlignedLeft(PdfContentByte writer, string text, Font font, float x, float y, bool simulate = false)
		{
			if (simulate)
			{
				return;
			}

			ColumnText.ShowTextAligned(writer, Element.ALIGN_LEFT, new Phrase(text, font), x, y, 0);
		}

		private static void WriteTextAlignedRight(PdfContentByte writer, string text, Font font, float x, float y, bool simulate = false)
		{
			if (simulate)
			{
				return;
			}

			ColumnText.ShowTextAligned(writer, Element.ALIGN_RIGHT, new Phrase(text, font), x, y, 0);
		}
	}
}
