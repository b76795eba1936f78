/*
 * Sends mail through servers this test starts itself: an aiosmtpd SMTP process and, in the second
 * test, a small Python HTTP relay. The tests wait on the output those processes print. Each test
 * makes its own ServerProcess with an administrator, so settings saved here do not reach the
 * shared server. The first test saves SMTP settings and expects both the test mail and a report
 * mail to reach the SMTP process. The second configures a relay URL and expects three kinds of
 * mail to arrive at the relay instead.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>Mail settings, the test mail and report mails, sent to an SMTP server of the test's own.</summary>
public class MailingTests
{
	[Fact]
	public async Task Saved_mail_settings_send_the_test_mail_and_a_report_mail_to_each_recipient()
	{
		var smtpPort = ServerProcess.GetFreePort();
		// python3 -u disables output buffering, so each received message appears in the captured
		// output as soon as it is printed.
		using var smtp = new SideProcess("/usr/bin/python3", "-u", "-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{smtpPort}");
		await using var server = new ServerProcess();
		await server.RunAsync("addadmin", "-u", "mailer@example.com", "-p", "Mailer-Pass-1");
		await server.StartAsync();
		// The SMTP port is awaited after the server starts and before any mail is sent, so the
		// first send cannot find the port closed.
		await SideProcess.WaitForPortAsync(smtpPort);
		var token = await server.GetTokenAsync("mailer@example.com", "Mailer-Pass-1");

		using var saved = await server.SendAsync(HttpMethod.Post, $"ui-api/mailingSettings/postMailingSettings?fromMail=MT%20Reports&fromMailAddress=reports@example.com&predefinedSmtpProviderId=0&port={smtpPort}&hostName=127.0.0.1&sslEnabled=false&authEnabled=false&passwordChanged=false", token);
		var settings = JObject.Parse(await (await server.SendAsync(HttpMethod.Get, "ui-api/mailingSettings/getMailingSettings", token)).Content.ReadAsStringAsync());
		using var testMail = await server.SendAsync(HttpMethod.Post, "ui-api/mailingSettings/sendTestMail?recipients=boss@example.com", token);
		// Waiting for the test mail before saving the report keeps the two mails in a known order
		// in the output.
		await smtp.WaitForOutputAsync(a => a.Contains("Subject: ManicTime Server test e-mail"));
		// The recipients are separated by an encoded line feed (%0A), so the report must go to two
		// addresses; an empty mailReportId is sent here.
		using var savedReport = await server.SendAsync(HttpMethod.Post, "ui-api/emailReportsSettings/saveMailReport?mailReportId=&teamId=0&recipients=boss@example.com%0Ahr@example.com&isWeeklySelected=true&isMonthlySelected=false&isAnnualSelected=false&subjectTemplate=Weekly%20report%20for%20%5Brange%5D&startTime=08:30", token);
		Assert.Equal(HttpStatusCode.OK, savedReport.StatusCode);

		var reports = JObject.Parse(await (await server.SendAsync(HttpMethod.Get, "ui-api/emailReportsSettings/getMailingSettings", token)).Content.ReadAsStringAsync())["mailReports"]!;
		using var reportMail = await server.SendAsync(HttpMethod.Post, $"ui-api/emailReportsSettings/sendMailReport?mailReportId={Assert.Single(reports)["id"]}", token);
		// The wait ends when the second recipient's header shows up, and the output collected by
		// then is what the From and Subject checks read.
		var mails = await smtp.WaitForOutputAsync(a => a.Contains("To: hr@example.com"));

		Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
		Assert.Equal("reports@example.com", (string?)settings["fromMailAddress"]);
		// No password was set, yet the password field is asserted to come back as this fixed
		// string.
		Assert.Equal("xxxxxxxxx", (string?)settings["password"]);
		Assert.Equal(HttpStatusCode.OK, testMail.StatusCode);
		Assert.Equal(HttpStatusCode.OK, reportMail.StatusCode);
		Assert.Contains("From: \"MT Reports\" <reports@example.com>", mails);
		// The template's [range] placeholder is expected to render as text beginning with "week"
		// for a weekly report.
		Assert.Contains("Subject: Weekly report for week", mails);
	}

	[Fact]
	public async Task With_a_mail_relay_the_test_mail_a_report_sent_now_and_a_forgotten_password_mail_go_to_the_relay_and_none_to_smtp()
	{
		var (smtpPort, relayPort) = (ServerProcess.GetFreePort(), ServerProcess.GetFreePort());
		using var smtp = new SideProcess("/usr/bin/python3", "-u", "-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{smtpPort}");
		// $$ makes {{relayPort}} the interpolation while single braces stay literal. The Python
		// handler prints each POST body and answers 200, so every relayed mail shows up in the
		// captured output.
		using var relay = new SideProcess("/usr/bin/python3", "-u", "-c", $$"""
			import http.server
			class H(http.server.BaseHTTPRequestHandler):
			    def do_POST(self):
			        print(self.rfile.read(int(self.headers["Content-Length"])).decode(), flush=True)
			        self.send_response(200)
			        self.end_headers()
			http.server.HTTPServer(("127.0.0.1", {{relayPort}}), H).serve_forever()
			""");
		// Both an SMTP host and a relay URL are configured, so the test shows that the relay is
		// used when both are set.
		await using var server = new ServerProcess(new { email = new { hostName = "127.0.0.1", port = smtpPort, fromAddress = "server@example.com" }, mailing = new { url = $"http://127.0.0.1:{relayPort}/" } });
		await server.RunAsync("addadmin", "-u", "relayed@example.com", "-p", "Relayed-Pass-1");
		await server.StartAsync();
		await SideProcess.WaitForPortAsync(smtpPort);
		await SideProcess.WaitForPortAsync(relayPort);
		var token = await server.GetTokenAsync("relayed@example.com", "Relayed-Pass-1");

		using (await server.SendAsync(HttpMethod.Post, "ui-api/mailingSettings/sendTestMail?recipients=boss@example.com", token))
		{
		}

		using (await server.SendAsync(HttpMethod.Post, "ui-api/emailReportsSettings/saveMailReport?mailReportId=&teamId=0&recipients=boss@example.com&isWeeklySelected=true&isMonthlySelected=false&isAnnualSelected=false&subjectTemplate=Weekly%20report&startTime=08:30", token))
		{
		}

		var reports = JObject.Parse(await (await server.SendAsync(HttpMethod.Get, "ui-api/emailReportsSettings/getMailingSettings", token)).Content.ReadAsStringAsync())["mailReports"]!;
		// The password reset is sent with no token; both stacked using statements share the single
		// empty block.
		using (await server.SendAsync(HttpMethod.Post, $"ui-api/emailReportsSettings/sendMailReport?mailReportId={Assert.Single(reports)["id"]}", token))
		using (await server.SendAsync(HttpMethod.Post, "ui-api/account/resetPassword", null, new { email = "relayed@example.com" }))
		{
		}

		// One wait covers all three mails: the test mail, the report and the password mail, each
		// found by a fragment of its body.
		var mails = await relay.WaitForOutputAsync(a => a.Contains("test e-mail") && a.Contains("Weekly report") && a.Contains("setPasswordType"));

		Assert.Contains("groupBy=2", mails);
		// The SMTP process prints the "MESSAGE FOLLOWS" marker for each message it receives, so
		// its absence shows that nothing was sent over SMTP.
		Assert.DoesNotContain("MESSAGE FOLLOWS", smtp.Output);
	}
}
