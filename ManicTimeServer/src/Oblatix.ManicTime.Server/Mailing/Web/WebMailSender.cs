using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Mailing.Web;

/// <summary>
/// Sends mail through a web mail relay (the "mailing.url" setting) instead of SMTP: it posts each recipient's message as JSON
/// (from, replyTo, to, subject, htmlContent, attachments with their content in base64) to the URL.
/// </summary>
public class WebMailSender : IMailSender
{
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IHttpClientFactory _httpClientFactory;

	public WebMailSender(GlobalAppSettings globalAppSettings, IHttpClientFactory httpClientFactory)
	{
		_globalAppSettings = globalAppSettings;
		_httpClientFactory = httpClientFactory;
	}

	public async Task SendAsync(Mail mail, bool stopOnFirstError, CancellationToken cancellationToken)
	{
		using (Profiler.Task("WebMailSender.SendAsync"))
		{
			var url = _globalAppSettings.GetSnapshot().MailingUrl();
			var client = _httpClientFactory.CreateClient();
			// Attachments are read and base64-encoded once, before the loop, and shared by every
			// recipient's post. An I/O error here is outside the catch filter and ends the whole
			// send.
			var attachments = mail.Attachments.Select(a => new
			{
				a.ContentId,
				a.ContentType,
				FileName = Path.GetFileName(a.FileName),
				a.IsInline,
				Content = Convert.ToBase64String(File.ReadAllBytes(a.FileName!))
			}).ToArray();

			var sentTo = new List<MailAddress>();
			var errors = new List<Exception>();
			foreach (var recipient in mail.To)
			{
				try
				{
					var message = new
					{
						From = ToJson(mail.From),
						ReplyTo = ToJson(mail.ReplyTo),
						To = new[] { ToJson(recipient) },
						mail.Subject,
						mail.HtmlContent,
						Attachments = attachments
					};
					using var content = new StringContent(JsonConvert.SerializeObject(message, JsonSettings.Default), Encoding.UTF8);
					content.Headers.ContentType = new MediaTypeHeaderValue(MediaTypes.ApplicationJson) { CharSet = "utf-8" };
					using var response = await client.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
					response.EnsureSuccessStatusCode();
					sentTo.Add(recipient);
				}
				catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !cancellationToken.IsCancellationRequested)
				{
					errors.Add(e);
					if (stopOnFirstError)
					{
						break;
					}
				}
			}

			if (errors.Count > 0)
			{
				throw new MailSendException(errors, sentTo);
			}
		}
	}

	private static object? ToJson(MailAddress? address)
	{
		// A missing address, such as an unset ReplyTo, stays null in the JSON.
		return address == null ? null : new { address.Address, address.DisplayName };
	}
}
