/*
 * Process entry point. It builds the settings, then either handles a Windows service command or
 * runs the server in the console until Ctrl+C or SIGTERM cancels one shared token. Start brings up
 * logging, the platform, the startup services and the web host, and it stops and shuts down when
 * it leaves its try block.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Database.Logging;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Server.Shell;

public partial class WebHostController
{
	public const string SettingsFileVariable = "MANICTIME_SERVER_SETTINGS";

	public static int Main(string[] args)
	{
		var appTime = Stopwatch.StartNew();
		var startupArguments = new ServerStartupArguments(args);
		// Set before anything is written, so every later console line goes through the JSON
		// output.
		if (startupArguments.ConsoleOutput == "json")
		{
			ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
		}

		var appSettings = new GlobalAppSettings();
		appSettings.SetServerDefaults();
		// The environment variable overrides the default path beside the application; a missing
		// file leaves the server defaults in place.
		var settingsFile = Environment.GetEnvironmentVariable(SettingsFileVariable) ?? Path.Combine(Paths.ApplicationDir, "ManicTimeServerSettings.json");
		if (File.Exists(settingsFile))
		{
			appSettings.LoadFile(settingsFile);
		}

		var controller = new WebHostController(appSettings, () => appTime.Elapsed);
		// The whole "is" pattern binds before &&, so all three commands need Windows; elsewhere
		// they reach Start as an ordinary command and return after the startup services.
		if (OperatingSystem.IsWindows() && startupArguments.Command is "service" or "install" or "uninstall")
		{
			WindowsServiceHelper.Initialize(appSettings);
			return startupArguments.Command switch
			{
				"install" => WindowsServiceHelper.Install() ? 0 : 1,
				"uninstall" => WindowsServiceHelper.Uninstall() ? 0 : 1,
				_ => RunService(controller)
			};
		}

		using var cancellationTokenSource = new CancellationTokenSource();
		// Setting e.Cancel keeps the runtime from ending the process at once, so the cancelled
		// token lets Start leave its wait and run Stop and Shutdown; SIGTERM below is handled the
		// same way.
		Console.CancelKeyPress += (_, e) =>
		{
			e.Cancel = true;
			cancellationTokenSource.Cancel();
		};
		using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, e =>
		{
			e.Cancel = true;
			cancellationTokenSource.Cancel();
		});

		try
		{
			controller.Start(startupArguments, cancellationTokenSource.Token);
			// Start has already returned by now: either a command finished or the token was
			// cancelled.
			if (startupArguments.Wait)
			{
				ConsoleWriter.Info("Press Enter to exit.", ConsoleLineEnding.NewLine, ConsoleLogging.None);
				Console.ReadLine();
			}

			return 0;
		}
		catch (Exception ex)
		{
			// Any failure in Start is written to the console and the application log and gives
			// exit code 1.
			ConsoleWriter.Error(ex.Message);
			ApplicationLog.WriteError(ex);
			return 1;
		}
	}

	private static int RunService(WebHostController controller)
	{
		if (OperatingSystem.IsWindows())
		{
			WindowsServiceHelper.Run(controller);
		}

		return 0;
	}

	/// <summary>Starts the server and blocks until <paramref name="cancellationToken"/> is cancelled; a command (addadmin, initdb) returns once its startup services are done.</summary>
	public void Start(ServerStartupArguments startupArguments, CancellationToken cancellationToken)
	{
		var settings = _appSettings.GetSnapshot();
		// The logs directory must exist before the log is initialized. The command log path is
		// combined with it, and the level falls back to Commands.
		Directory.CreateDirectory(settings.LogsDir());
		ApplicationLog.Initialize(settings.LogsDir());
		var commandLogFile = settings.Get<string>("database.commandLog.filePath");
		if (commandLogFile != null)
		{
			DatabaseCommandLog.Enable(Path.Combine(settings.LogsDir(), commandLogFile), settings.Get<DatabaseCommandLoggingLevel?>("database.commandLog.level") ?? DatabaseCommandLoggingLevel.Commands);
		}

		Directory.CreateDirectory(settings.DataDir());
		Platform.Initialize(settings);

		// Runs before the try, so if it throws, Stop and Shutdown are not reached.
		Initialize<Startup>(DateTimeOffset.Now, startupArguments, Array.Empty<System.Reflection.Assembly>(), Array.Empty<string>());
		try
		{
			_startupServiceController = _serviceLocator.GetInstance<StartupServiceController>();
			var result = _startupServiceController.StartAllServicesAsync(cancellationToken).GetAwaiter().GetResult();
			// Any command, or a startup service asking to exit, returns here without starting the
			// web host; the finally block still stops and shuts down.
			if (result == StartupServiceStartResult.ExitApp || startupArguments.Command != "")
			{
				return;
			}

			_webHost.StartAsync(cancellationToken).GetAwaiter().GetResult();
			ConsoleWriter.Info("Listening on " + _serviceLocator.GetInstance<Oblatix.ManicTime.Server.Web.WebHostConfiguration>().Url);
			// Blocks this thread until Ctrl+C or SIGTERM cancels the token.
			cancellationToken.WaitHandle.WaitOne();
		}
		finally
		{
			Stop();
			Shutdown();
		}
	}
}
