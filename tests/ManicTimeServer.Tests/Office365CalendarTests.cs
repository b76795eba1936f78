using Microsoft.Data.Sqlite;

namespace ManicTimeServer.Tests;

/// <summary>The Office 365 Calendar plug-in's start-up clean-up of the data it left in users' settings.</summary>
public class Office365CalendarTests
{
	[Fact]
	public async Task Without_a_plugin_configuration_its_data_in_user_settings_is_deleted_at_start_and_other_settings_stay()
	{
		await using var server = new ServerProcess();
		await server.RunAsync("addadmin", "-u", "calendar@example.com", "-p", "Calendar-Pass-1");
		Execute(server, "INSERT INTO AppSettings (ScopeType, ScopeId, Value) VALUES ('User', '1', " +
		                "'{\"office365Calendar\":{\"timelineKey\":\"k-gone\",\"refreshToken\":\"x\"},\"tagging\":{\"keyShortcuts\":[{\"key\":\"q\",\"tagCombination\":\"A\"}]}}')");

		await server.StartAsync();
		var token = await server.GetTokenAsync("calendar@example.com", "Calendar-Pass-1");
		using var shortcuts = await server.SendAsync(HttpMethod.Get, "ui-api/personal/tagKeyShortcuts/get", token);

		Assert.DoesNotContain("office365Calendar", Execute(server, "SELECT Value FROM AppSettings WHERE ScopeType = 'User' AND ScopeId = '1'"));
		Assert.Contains("\"tagCombination\":\"A\"", await shortcuts.Content.ReadAsStringAsync());
	}

	private static string Execute(ServerProcess server, string sql)
	{
		using var connection = new SqliteConnection($"Data Source={Path.Combine(server.Folder, "Data", "ManicTimeServer.db")};Pooling=False");
		connection.Open();
		using var command = connection.CreateCommand();
		command.CommandText = sql;
		return command.ExecuteScalar()?.ToString() ?? "";
	}
}
