/*
 * Exercises the invoice endpoints of the shared server over HTTP, in two flows. One saves an
 * invoice, clones it, lists all invoices and renders a PDF. The other uploads a logo, reads it
 * back, deletes it and checks it is gone. Each call's answer is collected first and asserted at
 * the end, so a failed assertion does not stop the later calls. ReadAsync turns a successful JSON
 * answer into a typed value and disposes the response.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>Invoices: saved, listed, cloned and made into a PDF.</summary>
[Collection(ServerCollection.Name)]
public class InvoiceTests
{
	private readonly ServerProcess _server;

	public InvoiceTests(ServerFixture fixture)
	{
		_server = fixture.Server;
	}

	[Fact]
	public async Task A_saved_invoice_is_listed_cloned_under_a_new_number_and_made_into_a_pdf()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);
		// The saved body carries a client, a currency, dates, one item, a discount and an empty
		// payments list; its invoiceNumber also names the PDF file checked below.
		var invoice = new
		{
			client = new { id = "c1", name = "Acme Ltd", address = "1 Main Street" },
			currency = new { code = "EUR", name = "Euro", symbol = "€", decimalDigits = 2 },
			currencySignPositionRight = true,
			from = "Me Consulting",
			invoiceNumber = "2026-001",
			invoiceDate = "2026-11-30T00:00:00",
			dueDate = "2026-12-15T00:00:00",
			items = new[] { new { name = "Project A, Design", quantity = 2, rate = 50, notes = "Mockups" } },
			discount = 10,
			notes = "Thank you.",
			payments = Array.Empty<object>()
		};

		// The save answer is the new invoice's id, which the clone and toPdf calls then pass as a
		// query parameter.
		var id = await ReadAsync<int>(await _server.SendAsync(HttpMethod.Post, "ui-api/invoices/save", token, invoice));
		using var cloned = await _server.SendAsync(HttpMethod.Post, $"ui-api/invoices/clone?id={id}&name=2026-002", token);
		// The same clone without a name must be refused with 400; the named clone must succeed and
		// appear in the list under its new number.
		using var unnamedClone = await _server.SendAsync(HttpMethod.Post, $"ui-api/invoices/clone?id={id}", token);
		var all = await ReadAsync<JArray>(await _server.SendAsync(HttpMethod.Get, "ui-api/invoices/all", token));
		using var pdf = await _server.SendAsync(HttpMethod.Post, $"ui-api/invoices/toPdf?id={id}", token);
		// The PDF comes back as a JSON array of numbers rather than raw bytes, so each element is
		// cast to int and then to byte before the header check.
		var bytes = JArray.Parse(await pdf.Content.ReadAsStringAsync()).Select(a => (byte)(int)a).ToArray();

		Assert.Equal(HttpStatusCode.OK, cloned.StatusCode);
		Assert.Equal(HttpStatusCode.BadRequest, unnamedClone.StatusCode);
		Assert.Contains(all, a => (string?)a["invoiceNumber"] == "2026-001");
		Assert.Contains(all, a => (string?)a["invoiceNumber"] == "2026-002");
		// The attachment name is "Invoice" followed by the invoice number, so changing the saved
		// invoiceNumber changes this expectation.
		Assert.Equal("Invoice2026-001.pdf", pdf.Content.Headers.ContentDisposition!.FileName);
		// A PDF file starts with the ASCII characters "%PDF", so the first four decoded bytes show
		// the body is a PDF.
		Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
	}

	[Fact]
	public async Task An_uploaded_logo_is_kept_until_it_is_deleted()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);
		// These bytes are both uploaded and compared byte for byte with what getLogo returns, so
		// any image data would serve.
		var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");
		// The logo goes up as multipart form data in a field named "file" with a file name and an
		// image/png content type.
		var upload = new HttpRequestMessage(HttpMethod.Post, "ui-api/invoices/saveLogo")
		{
			Content = new MultipartFormDataContent { { new ByteArrayContent(png) { Headers = { ContentType = new("image/png") } }, "file", "logo.png" } }
		};
		// This request is sent on the raw client rather than through the SendAsync helper, so the
		// bearer token has to be set by hand.
		upload.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

		// The status is checked only at the end, after logoExists and getLogo have shown whether
		// the upload took effect.
		using var saved = await _server.Client.SendAsync(upload);
		var exists = await ReadAsync<bool>(await _server.SendAsync(HttpMethod.Get, "ui-api/invoices/logoExists", token));
		using var logo = await _server.SendAsync(HttpMethod.Get, "ui-api/invoices/getLogo", token);
		var logoBytes = await logo.Content.ReadAsByteArrayAsync();
		using var deleted = await _server.SendAsync(HttpMethod.Post, "ui-api/invoices/deleteLogo", token);
		var existsAfter = await ReadAsync<bool>(await _server.SendAsync(HttpMethod.Get, "ui-api/invoices/logoExists", token));

		Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
		Assert.True(exists);
		Assert.Equal(png, logoBytes);
		Assert.False(existsAfter);
	}

	/// <summary>
	/// Takes ownership of the response and always disposes it. A non-success status throws before
	/// the body is read, and the JSON is converted to T.
	/// </summary>
	private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
	{
		using (response)
		{
			response.EnsureSuccessStatusCode();
			return JToken.Parse(await response.Content.ReadAsStringAsync()).ToObject<T>()!;
		}
	}
}
