/*
 * Installs, uninstalls, starts, stops and runs the server as a Windows service. Registration goes
 * through ServiceControlUtility, and state changes go through ServiceController. Before changing
 * an existing service, the registry ImagePath is parsed into a WindowsServiceInfo.
 * VerifyServiceOwner then refuses to act when that executable lives in another folder. Start
 * installs a missing service itself, and it reinstalls one whose registered parameters contain a
 * legacy option. All methods use the shared static ServiceName.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.Win32;

namespace Oblatix.ManicTime.Server.Host.WindowsService
{
	[SupportedOSPlatform("windows")]
	public static class WindowsServiceHelper
	{
		/// <summary>
		/// Initialize replaces this with the "service.name" setting when that setting is present.
		/// Every other method reads the current value, so Initialize must run first for a
		/// configured name to take effect.
		/// </summary>
		public static string ServiceName = "ManicTime Server";

		public static void Initialize(GlobalAppSettings appSettings)
		{
			ServiceName = appSettings.GetSnapshot()
				.Get<string>("service.name") ?? ServiceName;
		}

		public static bool IsInstalled()
		{
			return ServiceController.GetServices().Any(sc => sc.ServiceName == ServiceName);
		}

		public static bool IsRunning()
		{
			using var sc = new ServiceController(ServiceName);
			return sc.Status == ServiceControllerStatus.Running;
		}

		internal static bool VerifyServiceOwner(WindowsServiceInfo info)
		{
			string exeFolder = Path.GetDirectoryName(MainAssembly.Current.Location);

			// A missing registry entry, or a registered executable that no longer exists, passes
			// the check. For example, C:\App\ManicTimeServer.exe compared to folder C:\App
			// normalizes to C:\APP on both sides and passes.
			if (info != null
				&& File.Exists(info.Path)
				&& !info.PathEquals(exeFolder))
			{
				ConsoleWriter.Error(ServiceName + " has already been installed in a different location.\r\n" + "You can use the following command to uninstall it:\r\n" + info.Path + " uninstall");
				return false;
			}

			return true;
		}

		public static bool Install()
		{
			if (IsInstalled())
			{
				ConsoleWriter.Error(ServiceName + " service already installed.");
				return false;
			}

			string exeFolder = Path.Combine(Path.GetDirectoryName(MainAssembly.Current.Location));
			string exePath = Path.Combine(exeFolder, "ManicTimeServer.exe");
			// This becomes the service's first argument, which CommandLineParser returns as the
			// command.
			string command = "service";
			
			Console.WriteLine("Installing " + ServiceName + " service...");
			if (ServiceControlUtility.Install(ServiceName, exePath, command, startupTypeAutomatic: true))
			{
				ConsoleWriter.Success(ServiceName + " service installed successfully.");
				return true;
			}

			ConsoleWriter.Error("Error installing " + ServiceName + " service.");
			return false;
		}

		public static bool Uninstall()
		{
			var info = GetManicTimeWindowsServiceInfo();
			
			if (!VerifyServiceOwner(info))
			{
				return false;
			}

			// A service that is not installed is reported, but it still counts as success.
			if (!IsInstalled())
			{
				ConsoleWriter.Error(ServiceName + " service is not installed.");
				return true;
			}

			// A running service is stopped before deletion. The result of Stop is not checked.
			if (IsRunning())
			{
				Stop();
			}

			ConsoleWriter.Info("Uninstalling " + ServiceName + " service...");
			if (!ServiceControlUtility.Uninstall(ServiceName))
			{
				ConsoleWriter.Error("Error uninstalling " + ServiceName + " service.");
				return false;
			}

			ConsoleWriter.Success(ServiceName + " service uninstalled successfully.");
			return true;
		}

		public static bool Start()
		{
			// Info is read before any install. A service created further down by this call
			// therefore has null info and skips the legacy check.
			var info = GetManicTimeWindowsServiceInfo();

			if (!VerifyServiceOwner(info))
			{
				return false;
			}
			
			// An already running service returns true.
			if (!IsInstalled() && !Install())
			{
				return false;
			}

			using var serviceController = new ServiceController(ServiceName);
			if (serviceController.Status == ServiceControllerStatus.Running)
			{
				ConsoleWriter.Error(ServiceName + " service is already running.");
				return true;
			}

			// Services registered with legacy parameters are removed and recreated with the
			// current binpath before starting. The existing controller still refers to them by
			// name.
			if (info != null && info.CommandLineParams.Contains("--additionalprobingpath"))
			{
				ConsoleWriter.Info(ServiceName + " service contains legacy command line parameters. Cmd:'" + info.CommandLineParams + "'.");
				ConsoleWriter.Info(ServiceName + " service reinstalling...");
				if (!(Uninstall() && Install()))
				{
					return false;
				}
			}
			
			Console.WriteLine("Starting " + ServiceName + " service...");
			serviceController.Start();
			try
			{
				// This waits up to 30 seconds. A timeout returns false without stopping the
				// service.
				serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
			}
			catch (System.ServiceProcess.TimeoutException)
			{
				ConsoleWriter.Error(ServiceName + " service did not start.");
				return false;
			}
			ConsoleWriter.Success(ServiceName + " service started successfully.");

			return true;
		}

		public static bool Stop()
		{
			if (!VerifyServiceOwner(GetManicTimeWindowsServiceInfo()))
			{
				return false;
			}

			if (!IsInstalled())
			{
				ConsoleWriter.Error(ServiceName + " service is not installed.");
				return true;
			}
			
			using var serviceController = new ServiceController(ServiceName);
			if (serviceController.Status == ServiceControllerStatus.Stopped)
			{
				Console.WriteLine(ServiceName + " service is already stopped.");
				return true;
			}
			
			ConsoleWriter.Info("Stopping " + ServiceName + " service...");
			serviceController.Stop();
			try
			{
				serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
			}
			catch (System.ServiceProcess.TimeoutException)
			{
				ConsoleWriter.Error(ServiceName + " service did not stop.");
				return false;
			}
			ConsoleWriter.Success(ServiceName + " service stopped successfully.");
			
			return true;
		}

		public static void Run(global::Server.Shell.WebHostController controller)
		{
			// ServiceBase.Run blocks until the service control manager stops the service.
			ServiceBase.Run(new global::Server.Shell.WebHostService(controller));
		}

		private static WindowsServiceInfo GetManicTimeWindowsServiceInfo()
		{
			try
			{
				// Any failure, such as a denied registry read, is logged and turned into null,
				// which VerifyServiceOwner accepts.
				return GetWindowsServiceCommandLine(ServiceName, "ManicTimeServer.exe");
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				return null;
			}
		}

		internal class WindowsServiceInfo
		{
			public string Name { get; }
			public string Path { get; }

			public string CommandLineParams { get; }
			public Version Version { get; }
			
			public WindowsServiceInfo(string name, string path, string commandLineParams, Version version)
			{
				Name = name;
				Path = path;
				CommandLineParams = commandLineParams;
				Version = version;
			}

			public bool PathEquals(string path)
			{
				return PathEquals(Path, path);
			}

			private static bool PathEquals(string a, string b)
			{
				if (a == null || b == null)
				{
					return a == b;
				}

				// When either side is a directory, both sides are reduced to directories. This
				// lets a registered executable path match the folder it sits in.
				bool directory = File.GetAttributes(a).HasFlag(FileAttributes.Directory)
								 || File.GetAttributes(b).HasFlag(FileAttributes.Directory);
				return NormalizePath(a, directory).Equals(NormalizePath(b, directory));
			}

			private static string NormalizePath(string path, bool directory)
			{
				// The full path is trimmed of trailing separators and uppercased, so the
				// comparison ignores case and any trailing slash.
				string result = System.IO.Path.GetFullPath(new Uri(path).LocalPath)
					.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
					.ToUpperInvariant();
				if (directory && !File.GetAttributes(path).HasFlag(FileAttributes.Directory))
				{
					result = System.IO.Path.GetDirectoryName(result);
				}
				return result;
			}
		}

		private static WindowsServiceInfo GetWindowsServiceCommandLine(string serviceName, string serviceExe)
		{
			using var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
			using var service = services?.OpenSubKey(serviceName);
			string imagePath = service?.GetValue("ImagePath").ToString();

			if (imagePath == null)
			{
				return null;
			}

			// When ImagePath begins with a quoted segment, only that segment is kept. Otherwise
			// the string passes through unchanged.
			string servicePathAndParamsPart = Regex.Replace(imagePath, "^\"([^\"]*)\".*$", "$1");

			// The last case-insensitive match of the executable name marks the end of the path. No
			// match means the service is not treated as this server.
			int pos = servicePathAndParamsPart.LastIndexOf(serviceExe, StringComparison.OrdinalIgnoreCase);
			if (pos < 0)
			{
				return null;
			}

			// Example: for "C:\App\ManicTimeServer.exe" service, the quoted part gives paramsBegin
			// 26, so queryStart is 29. The substring from 29 is "service".
			int paramsBegin = pos + serviceExe.Length;
			string commandline = servicePathAndParamsPart.Substring(0, paramsBegin);
			int queryStart = paramsBegin + 3;
			string queryParams = imagePath.Length > queryStart ? imagePath.Substring(queryStart, imagePath.Length - queryStart) : string.Empty;
			Version version = null;
			try
			{
				// The version comes from the executable's assembly metadata. Any failure leaves it
				// null.
				version = AssemblyName.GetAssemblyName(commandline).Version;
			}
			catch {}

			return new WindowsServiceInfo(serviceName, commandline, queryParams, version);
		}
	}
}
