namespace ManicTimeServer.Tests;

/// <summary>
/// One server for the test classes that share it: its first administrator made with <c>addadmin</c>, then started,
/// with the holiday web API stand-in (stubs/holidays) beside it.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
	public const string AdminName = "admin@example.com";
	public const string AdminPassword = "Admin-Pass-123";

	private readonly SideProcess _holidays;
	private readonly int _holidaysPort = ServerProcess.GetFreePort();

	public ServerFixture()
	{
		_holidays = new SideProcess("python3", RepositoryPath("stubs", "holidays", "holidays.py"), "--port", _holidaysPort.ToString());
		Server = new ServerProcess(new
		{
			screenshots = new { enabled = true },
			workFreeDays = new { apiUrl = $"http://127.0.0.1:{_holidaysPort}" }
		});
	}

	public ServerProcess Server { get; }

	public async Task InitializeAsync()
	{
		var (exitCode, output) = await Server.RunAsync("addadmin", "-u", AdminName, "-p", AdminPassword);
		if (exitCode != 0)
		{
			throw new InvalidOperationException("addadmin failed: " + output);
		}

		await Server.StartAsync();
		await SideProcess.WaitForPortAsync(_holidaysPort);
	}

	public async Task DisposeAsync()
	{
		await Server.DisposeAsync();
		_holidays.Dispose();
	}

	public static string RepositoryPath(params string[] parts)
	{
		var folder = new DirectoryInfo(AppContext.BaseDirectory);
		while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
		{
			folder = folder.Parent ?? throw new DirectoryNotFoundException("The repository is not above " + AppContext.BaseDirectory);
		}

		return Path.Combine(new[] { folder.FullName }.Concat(parts).ToArray());
	}
}

[CollectionDefinition(Name)]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
	public const string Name = "Server";
}
