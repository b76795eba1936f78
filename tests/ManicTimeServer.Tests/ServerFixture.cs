namespace ManicTimeServer.Tests;

/// <summary>One server for the test classes that share it: its first administrator made with <c>addadmin</c>, then started.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
	public const string AdminName = "admin@example.com";
	public const string AdminPassword = "Admin-Pass-123";

	public ServerProcess Server { get; } = new(new { screenshots = new { enabled = true } });

	public async Task InitializeAsync()
	{
		var (exitCode, output) = await Server.RunAsync("addadmin", "-u", AdminName, "-p", AdminPassword);
		if (exitCode != 0)
		{
			throw new InvalidOperationException("addadmin failed: " + output);
		}

		await Server.StartAsync();
	}

	public async Task DisposeAsync()
	{
		await Server.DisposeAsync();
	}
}

[CollectionDefinition(Name)]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
	public const string Name = "Server";
}
