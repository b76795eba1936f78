/*
 * Creates and deletes Windows services by running sc.exe through cmd.exe, echoing the command line
 * and the standard output of sc.exe to the console. An exit code of 0 counts as success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Oblatix.ManicTime.Server.Host.WindowsService
{
	public static class ServiceControlUtility
	{
		public static bool Install(string serviceName, string executablePath, string executableParams, bool startupTypeAutomatic)
		{
			// When automatic startup is off, "" is passed, and RunServiceControlUtility then skips
			// the start= option entirely.
			return RunServiceControlUtility("create", serviceName, executablePath, executableParams, startupTypeAutomatic ? "auto" : "");
		}

		public static bool Uninstall(string serviceName)
		{
			return RunServiceControlUtility("delete", serviceName);
		}

		static bool RunServiceControlUtility(string command, string serviceName, string executablePath = null, string executableParams = null, string startupType = null)
		{
			try
			{
				var sb = new StringBuilder();
				// Optional parts are appended only when non-empty. Uninstall therefore sends just
				// "delete" and the name.
				sb.AppendFormat(" {0} \"{1}\"", command, serviceName);
				
				if (!String.IsNullOrEmpty(executablePath))
				{
					// The executable path is wrapped in escaped quotes so sc keeps them inside
					// binpath. For example, C:\App\ManicTimeServer.exe with "service" yields
					// binpath= "\"C:\App\ManicTimeServer.exe\" service".
					string formattedExecutableParams = $"\\\"{executablePath}\\\"" + (!String.IsNullOrEmpty(executableParams) ? " " + executableParams : String.Empty);
					sb.AppendFormat(" binpath= \"{0}\"", formattedExecutableParams);
				}

				if (!String.IsNullOrEmpty(startupType))
				{
					sb.AppendFormat(" start= \"{0}\"", startupType);
				}
				
				string scCommandPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe");
				string scCommand = sb.ToString();

				// The whole sc argument string is quoted again as a single cmd.exe /c argument.
				string arguments = $"/c \"{scCommandPath}\" \"{scCommand}\"";
				
				int result = StartProcessAndWriteOutputToConsole("cmd.exe", arguments);

				return result == 0;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
				// The exception is printed and then rethrown, so callers still see the failure.
				throw;
			}
		}

		public static int StartProcessAndWriteOutputToConsole(string fileName, string arguments)
		{
			var startInfo = new ProcessStartInfo(fileName, arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};

			Console.WriteLine("{0} {1}", startInfo.FileName, startInfo.Arguments);

			using var process = Process.Start(startInfo);
			
			while (true)
			{
				// Output is copied one character at a time until end of stream. Standard error is
				// not redirected and goes straight to the inherited console.
				int c = process.StandardOutput.Read();
				if (c == -1)
				{
					break;
				}
				Console.Write((char)c);
			}

			// The process is waited on only after its output is drained, and then its exit code is
			// returned.
			process.WaitForExit();
			return process.ExitCode;
		}
	}
}
