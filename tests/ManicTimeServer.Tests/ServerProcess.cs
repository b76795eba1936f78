/*
 * Runs the built server as a child dotnet process for tests, each instance with its own temporary
 * folder, free port and settings file written in the constructor. Start builds every launch,
 * pointing the program at that settings file through an environment variable and gathering its
 * stdout and stderr into a locked builder. RunAsync gives each command a fresh builder, while
 * StartAsync and the long-running server share _output, so Output accumulates across restarts.
 * StartAsync polls GET api until it succeeds, StopAsync sends SIGINT, and DisposeAsync stops the
 * server before deleting the folder. The request helpers all go through Client, adding bearer
 * tokens, JSON bodies and the desktop client's headers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>The server program run as its users run it: <c>dotnet ManicTimeServer.dll [command]</c> with a settings file of its own (free port, temporary data folder).</summary>
public sealed class ServerProcess : IAsyncDisposable
{
	/// <summary>
	/// Output of the long-running server over every StartAsync call, appended from the process's
	/// event threads, so every read and write locks on it.
	/// </summary>
	private readonly StringBuilder _output = new();
	/// <summary>
	/// Set by StartAsync and replaced on each restart; null until the first start, which StopAsync
	/// answers with an exit code of 0.
	/// </summary>
	private Process? _process;

	public ServerProcess(object? extraSettings = null)
	{
		Folder = Directory.CreateTempSubdirectory("manictime-server-").FullName;
		Port = GetFreePort();
		// Base settings: the data folder inside Folder, and the host and port the server listens
		// on.
		var settings = JObject.FromObject(new
		{
			paths = new { dataDir = Path.Combine(Folder, "Data") },
			web = new { host = new { hostName = "localhost", portNumber = Port } }
		});
		if (extraSettings != null)
		{
			// Merge joins objects recursively, so extra settings such as web.throttling sit beside
			// web.host instead of replacing it, while a value under the same key in extraSettings
			// replaces the default.
			settings.Merge(JObject.FromObject(extraSettings));
		}

		SettingsFile = Path.Combine(Folder, "ManicTimeServerSettings.json");
		File.WriteAllText(SettingsFile, settings.ToString());
		// Cookies and redirects are off, so each request carries only the bearer token it is given
		// and a redirect reaches the test as its own response; CreateBrowser is the cookie-keeping
		// counterpart.
		Client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { BaseAddress = new Uri($"http://localhost:{Port}/"), Timeout = TimeSpan.FromSeconds(30) };
	}

	public string Folder { get; }
	public int Port { get; }
	public string SettingsFile { get; }
	public HttpClient Client { get; }

	/// <summary>Environment variables the program is started with besides this process's own (such as TZ).</summary>
	public Dictionary<string, string> Environment { get; } = new();

	public string Output
	{
		get
		{
			lock (_output)
			{
				return _output.ToString();
			}
		}
	}

	/// <summary>Runs a command such as <c>addadmin -u NAME -p PASSWORD</c> to its end.</summary>
	public async Task<(int ExitCode, string Output)> RunAsync(params string[] args)
	{
		// A builder of its own, so a command's output is kept apart from the running server's
		// Output.
		var output = new StringBuilder();
		using var process = Start(args, output);
		using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
		// WaitForExitAsync throws OperationCanceledException after two minutes; the parameterless
		// WaitForExit then waits for the redirected streams to be read to their end, so the
		// returned text is complete.
		await process.WaitForExitAsync(timeout.Token);
		process.WaitForExit();
		return (process.ExitCode, output.ToString());
	}

	/// <summary>Starts the server (with options such as <c>-wait</c>) and waits until <c>GET /api</c> answers.</summary>
	public async Task StartAsync(params string[] args)
	{
		_process = Start(args, _output);
		// Connection failures are swallowed only until this deadline; after it the
		// HttpRequestException escapes. A process that has exited ends the wait at once, with its
		// output in the message.
		var until = DateTime.UtcNow.AddSeconds(60);
		while (true)
		{
			if (_process.HasExited)
			{
				throw new InvalidOperationException("The server stopped: " + Output);
			}

			try
			{
				using var response = await Client.GetAsync("api");
				if (response.IsSuccessStatusCode)
				{
					return;
				}
			}
			catch (HttpRequestException) when (DateTime.UtcNow < until)
			{
			}

			await Task.Delay(200);
		}
	}

	/// <summary>Stops the server as Ctrl+C does (SIGINT) and returns its exit code.</summary>
	public async Task<int> StopAsync()
	{
		if (_process == null || _process.HasExited)
		{
			return _process?.ExitCode ?? 0;
		}

		// SIGINT through the kill command lets the server shut down as on Ctrl+C instead of being
		// ended outright; this needs a system with that command.
		using (var kill = Process.Start("kill", new[] { "-INT", _process.Id.ToString() }))
		{
			await kill.WaitForExitAsync();
		}

		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
		// Throws after 60 seconds if the server hasn't ended; the second WaitForExit lets the
		// output events drain before ExitCode is read.
		await _process.WaitForExitAsync(timeout.Token);
		_process.WaitForExit();
		return _process.ExitCode;
	}

	/// <summary>Presses Enter in the server's console.</summary>
	public void PressEnter()
	{
		// Needs a started server: _process is null before StartAsync.
		_process!.StandardInput.WriteLine();
	}

	/// <summary>A client that keeps cookies, as the web UI's browser does.</summary>
	public HttpClient CreateBrowser()
	{
		// Shares the base address and timeout of Client but has its own cookie container, so
		// cookies set by sign-in persist between its requests.
		return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = Client.BaseAddress, Timeout = Client.Timeout };
	}

	public async Task<HttpResponseMessage> RequestTokenAsync(string username, string password)
	{
		return await Client.PostAsync("api/token", new FormUrlEncodedContent(new Dictionary<string, string>
		{
			["grant_type"] = "password",
			["username"] = username,
			["password"] = password
		}));
	}

	public async Task<string> GetTokenAsync(string username, string password)
	{
		using var response = await RequestTokenAsync(username, password);
		response.EnsureSuccessStatusCode();
		// Throws on a non-success status; otherwise reads access_token from the JSON answer.
		return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"]!;
	}

	/// <summary>Creates a user with the regular-user role through the users page, as <paramref name="token"/>'s holder: the created user.</summary>
	public async Task<JObject> CreateUserAsync(string token, string username, string name)
	{
		// Username and name are escaped for the query string, so spaces or @ signs survive.
		using var created = await SendAsync(HttpMethod.Post, $"ui-api/users/create?username={Uri.EscapeDataString(username)}&name={Uri.EscapeDataString(name)}&roleId=4", token);
		created.EnsureSuccessStatusCode();
		return JObject.Parse(await created.Content.ReadAsStringAsync());
	}

	public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? token, object? body = null)
	{
		// ui-api routes take plain application/json bodies.
		return await SendAsync(new HttpRequestMessage(method, path), token, body, "application/json");
	}

	/// <summary>A desktop client's request: the v3 media type, and the client's environment in its headers.</summary>
	public async Task<HttpResponseMessage> SendApiAsync(HttpMethod method, string path, string token, object? body = null, string? environmentId = "env-1")
	{
		var request = new HttpRequestMessage(method, path);
		request.Headers.Accept.ParseAdd(ApiMediaType);
		// Passing null leaves out all three environment headers; the device name is derived from
		// the id, so the default gives LAPTOP-env-1.
		if (environmentId != null)
		{
			request.Headers.Add("ManicTime-Env-EnvironmentId", environmentId);
			request.Headers.Add("ManicTime-Env-DeviceSystemName", "LAPTOP-" + environmentId);
			request.Headers.Add("ManicTime-Env-OperatingSystemName", "Windows 11");
		}

		return await SendAsync(request, token, body, ApiMediaType);
	}

	public const string ApiMediaType = "application/vnd.manictime.v3+json";

	private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, string? token, object? body, string mediaType)
	{
		// A null token sends no Authorization header, which the tests use for anonymous requests.
		if (token != null)
		{
			request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
		}

		if (body != null)
		{
			// The body is serialized to JSON and labelled with the media type of the route family.
			request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, mediaType);
		}

		return await Client.SendAsync(request);
	}

	public async ValueTask DisposeAsync()
	{
		try
		{
			// The finally block releases the process, the client and the folder even when
			// StopAsync throws, such as on its 60-second timeout.
			await StopAsync();
		}
		finally
		{
			_process?.Dispose();
			Client.Dispose();
			try
			{
				// An IOException from the delete, such as from a file still held open, is ignored.
				Directory.Delete(Folder, true);
			}
			catch (IOException)
			{
			}
		}
	}

	private Process Start(string[] args, StringBuilder output)
	{
		var info = new ProcessStartInfo("dotnet")
		{
			WorkingDirectory = Folder,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			RedirectStandardInput = true,
			UseShellExecute = false
		};
		// The server is run through dotnet from its own assembly, located through a type it
		// contains.
		info.ArgumentList.Add(typeof(global::Server.Shell.WebHostController).Assembly.Location);
		foreach (var arg in args)
		{
			info.ArgumentList.Add(arg);
		}

		// The settings file reaches the program through the variable the controller names; entries
		// from Environment are applied after it and could replace it.
		info.Environment[global::Server.Shell.WebHostController.SettingsFileVariable] = SettingsFile;
		foreach (var (key, value) in Environment)
		{
			info.Environment[key] = value;
		}

		var process = new Process { StartInfo = info };
		// Stdout and stderr go into one builder; a null Data marks the end of a stream and is
		// skipped by Append.
		process.OutputDataReceived += (_, e) => Append(output, e.Data);
		process.ErrorDataReceived += (_, e) => Append(output, e.Data);
		process.Start();
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
		return process;
	}

	private static void Append(StringBuilder output, string? line)
	{
		if (line != null)
		{
			lock (output)
			{
				output.AppendLine(line);
			}
		}
	}

	public static int GetFreePort()
	{
		// Port 0 lets the system pick a free loopback port; the listener is stopped at once so the
		// server can bind that number.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}
}
