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

		Assert.Equal(0, await server.StopAsync());
		Assert.Matches(@"ManicTime server [\d.]+ stopped\.", server.Output);
	}

	[Fact]
	public async Task Initdb_creates_the_database_and_exits()
	{
		await using var server = new ServerProcess();

		var (exitCode, output) = await server.RunAsync("initdb");

		Assert.Equal(0, exitCode);
		Assert.True(File.Exists(Path.Combine(server.Folder, "Data", "ManicTimeServer.db")), output);
	}
}
