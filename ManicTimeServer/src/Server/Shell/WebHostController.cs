/*
 * Manages the lifetime of the server's web host. Initialize sets the working directory, prepares
 * platform services and the data and log folders, builds the dependency container from settings,
 * and resolves and initializes the web host. An instance can be initialized only once, because a
 * non-null service locator marks that setup as done. Stop works through steps that each log and
 * swallow their own exceptions, so a failure to stop the host does not prevent disposal,
 * background-service shutdown or profiler shutdown. The stopped message prints even if something
 * escapes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Logging.ProcessInfo;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Server.Shell
{
    public partial class WebHostController
    {
        private readonly GlobalAppSettings _appSettings;
        /// <summary>
        /// Gives the application's elapsed time, which is handed to the profiler on stop.
        /// </summary>
        private readonly Func<TimeSpan> _getAppTime;
        private IServiceLocator _serviceLocator;
        private IWebHost _webHost;
        /// <summary>
        /// While this is null, Stop skips shutting down background services.
        /// </summary>
        private StartupServiceController _startupServiceController;

        public WebHostController(GlobalAppSettings appSettings, Func<TimeSpan> getAppTime)
        {
            _appSettings = appSettings;
            _getAppTime = getAppTime;
        }

        public void Stop()
        {
            try
            {
                using (Profiler.NewTask("WebHostController.Stop"))
                {
                    // The null-conditional makes this step do nothing when no host was created.
                    ExecuteAndLogError(() => { _webHost?.Stop(); });
                    ExecuteAndLogError(() =>
                    {
                        // The host is disposed, and the field cleared, only when the resolved
                        // implementation is disposable.
                        if (_webHost is IDisposable)
                        {
                            ((IDisposable)_webHost).Dispose();
                            _webHost = null;
                        }
                    });
                    ExecuteAndLogError(() =>
                    {
                        using CancellationTokenSource cts = new CancellationTokenSource();
                        // The token limits the whole wait to three minutes, while the services get
                        // a one-minute stop timeout. If the wait is cancelled, Wait throws, and
                        // ExecuteAndLogError logs the exception.
                        cts.CancelAfter(TimeSpan.FromMinutes(3));
                        _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cts.Token).Wait(cts.Token);
                    });
                }

                ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
            }
            finally
            {
                ConsoleWriter.Info(@"ManicTime server " + SystemInfo.Current.ApplicationVersionString + @" stopped.", ConsoleLineEnding.NewLine, ConsoleLogging.Default);
            }
        }

        /// <summary>
        /// Runs one shutdown step and logs any exception instead of rethrowing it, so the steps
        /// after it still run.
        /// </summary>
        private void ExecuteAndLogError(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        public void Initialize<TStartup>(DateTimeOffset applicationStartTime, ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, IEnumerable<string> configurationFiles)
            where TStartup : class
        {
            // The locator is set only after configuration succeeds, so a second call after a
            // success throws. If configuration threw, the locator stays null and Initialize can be
            // called again.
            if (_serviceLocator != null)
            {
                throw new InvalidOperationException("Already initialized.");
            }

            // Makes relative paths resolve against the main assembly's folder instead of the
            // directory the process was started from.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location));

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                WindowsServiceHelper.Initialize(_appSettings);
            }
            
            FileServer.Initialize(_appSettings);

            var settings = _appSettings.GetSnapshot();
            
            EnsureDirectoryExists(settings.DataDir());
            EnsureDirectoryExists(settings.LogsDir());
            ProcessInfoLog.Disabled = true;
            try
            {
                Console.WriteLine(@"ManicTime server " + SystemInfo.Current.ApplicationVersionString + @" started.");
                // Missing settings fall back to defaults: with no host settings at all, the result
                // is protocol http, host name +, port 8080 and an empty virtual directory.
                var webHostConfiguration = new WebHostConfiguration(
                    protocol: settings.Get<string>("web.host.protocol") ?? "http",
                    hostName: settings.Get<string>("web.host.hostName") ?? "+",
                    settings.Get<int?>("web.host.portNumber") ?? 8080,
                    settings.Get<string>("web.host.virtualDir") ?? ""
                );

                //Default values for services when local
                StorageConfigurationService.DefaultProviderName = "SQLite";
                ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

                // The container receives the host configuration, startup arguments and app
                // settings as ready-made instances, and registers types from the web and shared
                // assemblies. The web host is then resolved from it.
                _serviceLocator = new AutofacConfigurator()
                    .WithInstance(webHostConfiguration)
                    .WithInstance(startupArguments)
                    .WithInstance(_appSettings)
                    .WithAssembly(typeof(WebModule).GetTypeInfo().Assembly)
                    .WithAssembly(typeof(SharedModule).GetTypeInfo().Assembly)
                    .Configure();

                _webHost = _serviceLocator.GetInstance<IWebHost>();
                _webHost.Initialize<TStartup>(additionalControllerAssemblies, configurationFiles);
            }
            finally
            {
                // Because this runs in finally, the start entry and environment details are logged
                // even when host setup throws, and the exception still propagates afterwards.
                ApplicationLog.WriteInfo(new ApplicationStartLogEntry());

                ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);

                // Logged only when the setting gives a date, formatted as yyyy-MM-dd with the
                // invariant culture.
                var minActivityDate = settings.MinActivityDate();
                if (minActivityDate != null)
                {
                    ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Only writes the stop entry to the application log and does not stop the host; Stop does
        /// that.
        /// </summary>
        public void Shutdown()
        {
            ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
        }

        private static void EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Console.WriteLine("Creating directory: {0}", path);
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(path);
            }
        }
    }
}
