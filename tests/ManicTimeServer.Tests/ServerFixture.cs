/*
 * Starts the Python stub servers for holidays, the latest-version and error-report service, and
 * Jira. It configures one ServerProcess to call them and shares that server with every class in
 * the "Server" collection. The constructor only launches processes and builds the configuration.
 * InitializeAsync creates the administrator and starts the server, and it waits for each stub
 * port. DisposeAsync stops the server before the stubs.
 */
namespace ManicTimeServer.Tests;

/// <summary>
/// One server for the test classes that share it: its first administrator made with <c>addadmin</c>, then started,
/// with the stand-ins of the outside servers it calls (stubs/) beside it.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
	public const string AdminName = "admin@example.com";
	public const string AdminPassword = "Admin-Pass-123";

	public const string LatestVersion = "2099.1.0";

	private readonly SideProcess _holidays;
	private readonly SideProcess _manicTimeWeb;
	private readonly SideProcess _jira;
	/// <summary>
	/// Each stub gets a free port chosen when the fixture is built, and the same port goes into
	/// both the stub's arguments and the server configuration.
	/// </summary>
	private readonly int _holidaysPort = ServerProcess.GetFreePort();
	private readonly int _manicTimeWebPort = ServerProcess.GetFreePort();

	public ServerFixture()
	{
		_holidays = new SideProcess("python3", RepositoryPath("stubs", "holidays", "holidays.py"), "--port", _holidaysPort.ToString());
		_manicTimeWeb = new SideProcess("python3", RepositoryPath("stubs", "manictime-web", "manictime_web.py"), "--port", _manicTimeWebPort.ToString(), "--latest-version", LatestVersion);
		// The Jira stub offers two projects and three statuses; PluginTests expects these names in
		// the settings form and the ids 1 and 3 for the statuses it selects.
		_jira = new SideProcess("python3", RepositoryPath("stubs", "jira", "jira.py"), "--port", JiraPort.ToString(), "--client-id", "jira-client", "--client-secret", "jira-secret",
			"--project", "ALPHA:Alpha", "--project", "BETA:Beta:nobrowse", "--status", "To Do", "--status", "Done", "--status", "In Progress");
		Server = new ServerProcess(new
		{
			screenshots = new { enabled = true },
			workFreeDays = new { apiUrl = $"http://127.0.0.1:{_holidaysPort}" },
			serviceUrls = new { latestVersionService = $"http://127.0.0.1:{_manicTimeWebPort}", errorReportService = $"http://127.0.0.1:{_manicTimeWebPort}" },
			jiraPlugin = new { authUrl = $"http://127.0.0.1:{JiraPort}", apiUrl = $"http://127.0.0.1:{JiraPort}", clientId = "jira-client", clientSecret = "jira-secret" }
		});
	}

	public ServerProcess Server { get; }

	/// <summary>
	/// Property initialisers run before the constructor body, so JiraPort already holds a port when
	/// the constructor uses it.
	/// </summary>
	public int JiraPort { get; } = ServerProcess.GetFreePort();

	public async Task InitializeAsync()
	{
		// A non-zero exit code stops the whole collection with the command's output in the
		// message, instead of failing later at sign-in.
		var (exitCode, output) = await Server.RunAsync("addadmin", "-u", AdminName, "-p", AdminPassword);
		if (exitCode != 0)
		{
			throw new InvalidOperationException("addadmin failed: " + output);
		}

		// The manictime-web stub is awaited before StartAsync, so it already answers when the
		// server starts; the other two are awaited after.
		await SideProcess.WaitForPortAsync(_manicTimeWebPort);
		await Server.StartAsync();
		await SideProcess.WaitForPortAsync(_holidaysPort);
		await SideProcess.WaitForPortAsync(JiraPort);
	}

	public async Task DisposeAsync()
	{
		await Server.DisposeAsync();
		_holidays.Dispose();
		_manicTimeWeb.Dispose();
		_jira.Dispose();
	}

	public static string RepositoryPath(params string[] parts)
	{
		var folder = new DirectoryInfo(AppContext.BaseDirectory);
		// Walks up from the test binaries to the first folder holding "stubs", and throws once the
		// root has no parent.
		while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
		{
			folder = folder.Parent ?? throw new DirectoryNotFoundException("The repository is not above " + AppContext.BaseDirectory);
		}

		return Path.Combine(new[] { folder.FullName }.Concat(parts).ToArray());
	}
}

/// <summary>
/// Classes marked [Collection(Name)] share the single ServerFixture instance, and xUnit does not
/// run tests of one collection in parallel.
/// </summary>
[CollectionDefinition(Name)]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
	public const string Name = "Server";
}
