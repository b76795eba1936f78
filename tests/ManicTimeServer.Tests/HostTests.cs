/*
 * Starts a separate server process for each test, outside the shared collection, to check
 * start-up, shutdown, command-line options and commands, and logging; each server is disposed with
 * await using when the test ends.
 */
using System.Net;

namespace ManicTimeServer.Tests;

/// <summary>The start: a server of its own, started and stopped as a person does it.</summary>
public class HostTests
{
	[Fact]
	public async Task Server_starts_on_the_settings_port_answers_and_stops_on_ctrl_c()
	{
		await using var server = new ServerProcess();

		await server.StartAsync();

		Assert.Matches(@"ManicTime server [\d.]+ started\.", server.Output);
		Assert.True(File.Exists(Path.Combine(server.Folder, "Data", "ManicTimeServer.db")));
		using (var api = await server.Client.GetAsync("api"))
		{
			Assert.Equal(HttpStatusCode.OK, api.StatusCode);
		}

		using (var home = await server.Client.GetAsync(""))
		{
			Assert.Equal(HttpStatusCode.OK, home.StatusCode);
			Assert.Contains("<html", await home.Content.ReadAsStringAsync(), StringComparison.OrdinalIgnoreCase);
		}

		// StopAsync answers the process exit code; 0 means a clean stop.
		Assert.Equal(0, await server.StopAsync());
		Assert.Matches(@"ManicTime server [\d.]+ stopped\.", server.Output);
	}

	[Fact]
	public async Task A_page_that_ends_in_an_error_gets_the_error_page_and_api_calls_and_web_ui_paths_do_not()
	{
		await using var server = new ServerProcess();
		await server.StartAsync();

		// A missing static file gets the HTML error page with 404, while API and web UI API calls
		// without sign-in get 401 with an empty body.
		using var missing = await server.Client.GetAsync("plugins/no-such-file.png");
		using var api = await server.SendApiAsync(HttpMethod.Get, "api/timelines", token: null!);
		using var uiApi = await server.Client.GetAsync("ui-api/roles/getLoggedUserRoles");
		using var webUi = await server.Client.GetAsync("private/dayView");

		Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
		Assert.Contains("<title>ManicTime Server - Error</title>", await missing.Content.ReadAsStringAsync());
		Assert.Equal(HttpStatusCode.Unauthorized, api.StatusCode);
		Assert.Empty(await api.Content.ReadAsStringAsync());
		Assert.Equal(HttpStatusCode.Unauthorized, uiApi.StatusCode);
		Assert.Empty(await uiApi.Content.ReadAsStringAsync());
		// A web UI route answers 200 with a page carrying a base element, not the error page.
		Assert.Equal(HttpStatusCode.OK, webUi.StatusCode);
		Assert.Contains("<base href=", await webUi.Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task Options_without_a_command_run_the_server_with_json_console_lines_and_wait_for_enter_at_exit()
	{
		await using var server = new ServerProcess();

		await server.StartAsync("-f", "json", "-wait");
		// Stopping starts without being awaited, so the test can watch the process wait at its
		// exit prompt.
		var stopping = server.StopAsync();
		// Polls the output every 100 ms for up to 30 seconds until the prompt shows; the loop body
		// is empty.
		for (var until = DateTime.UtcNow.AddSeconds(30); !server.Output.Contains("Press Enter to exit.") && DateTime.UtcNow < until; await Task.Delay(100))
		{
		}

		// A second later the stop must still be pending, showing the process waits for Enter
		// before exiting.
		await Task.Delay(1000);
		Assert.False(stopping.IsCompleted, server.Output);
		server.PressEnter();
		Assert.Equal(0, await stopping);
		Assert.Contains("{\"Type\":\"Message\",\"Content\":\"Listening on ", server.Output);
	}

	[Fact]
	public async Task The_command_log_set_in_the_settings_lists_the_commands_of_a_publish()
	{
		await using var server = new ServerProcess(new { database = new { commandLog = new { filePath = "Commands.log" } } });
		await server.RunAsync("addadmin", "-u", ServerFixture.AdminName, "-p", ServerFixture.AdminPassword);
		await server.StartAsync();
		var token = await server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);

		using var published = await server.SendApiAsync(HttpMethod.Post, "api/timelines", token, new { timelineKey = "logged-1", name = "Applications", schema = new { name = "ManicTime/Applications" } });

		Assert.Equal(HttpStatusCode.OK, published.StatusCode);
		var log = "";
		// Polls for up to 10 seconds, rereading every log file that matches Commands.*.log, since
		// the file name gains a part between its name and extension.
		for (var until = DateTime.UtcNow.AddSeconds(10); !log.Contains("INSERT INTO [Timelines]") && DateTime.UtcNow < until; await Task.Delay(100))
		{
			log = string.Join("\n", Directory.GetFiles(Path.Combine(server.Folder, "Data", "Logs"), "Commands.*.log").Select(File.ReadAllText));
		}

		Assert.Contains("INSERT INTO [Timelines]", log);
		Assert.Contains("\"commandType\":\"ExecuteReader\"", log);
	}

	[Fact]
	public async Task Initdb_creates_the_database_and_exits()
	{
		await using var server = new ServerProcess();

		// Running initdb as a command must exit with 0 and leave the database file; the output
		// serves as the failure message.
		var (exitCode, output) = await server.RunAsync("initdb");

		Assert.Equal(0, exitCode);
		Assert.True(File.Exists(Path.Combine(server.Folder, "Data", "ManicTimeServer.db")), output);
	}
}
