/*
 * Checks that a personal setting saved through the ui-api is still there after a restart, on a
 * server of its own so the restart leaves the shared one alone. An administrator is created with
 * addadmin before the first start, a tag key shortcut is saved, the process is stopped and
 * started, and the shortcuts are read back.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>Settings saved through the updater: kept in the database, per scope, across a restart.</summary>
public class SettingsTests
{
	[Fact]
	public async Task A_saved_user_setting_is_still_there_after_a_restart()
	{
		await using var server = new ServerProcess();
		await server.RunAsync("addadmin", "-u", "keeper@example.com", "-p", "Keeper-Pass-123");
		await server.StartAsync();
		var token = await server.GetTokenAsync("keeper@example.com", "Keeper-Pass-123");

		using (var saved = await server.SendAsync(HttpMethod.Post, "ui-api/personal/tagKeyShortcuts/save", token, new { key = "q", tagCombination = "Project, Design" }))
		{
			Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
		}

		await server.StopAsync();
		await server.StartAsync();
		// A new token is requested after the restart before the read.
		token = await server.GetTokenAsync("keeper@example.com", "Keeper-Pass-123");

		using var read = await server.SendAsync(HttpMethod.Get, "ui-api/personal/tagKeyShortcuts/get", token);
		// Assert.Single also shows the restart did not leave a second copy of the shortcut.
		var shortcut = Assert.Single(JArray.Parse(await read.Content.ReadAsStringAsync()));
		Assert.Equal("q", (string?)shortcut["key"]);
		Assert.Equal("Project, Design", (string?)shortcut["tagCombination"]);
	}
}
