/*
 * Starts a helper executable beside the server under test, gathers its stdout and stderr into one
 * locked buffer, and kills it with its child processes on Dispose. WaitForOutputAsync polls that
 * buffer and WaitForPortAsync polls a TCP port, each every 100 ms for up to 30 seconds before
 * giving up with an exception.
 */
using System.Diagnostics;
using System.Text;

namespace ManicTimeServer.Tests;

/// <summary>A helper server the tests start beside ours (the SMTP sink, the holiday web API stand-in), ended on dispose.</summary>
public sealed class SideProcess : IDisposable
{
	private readonly Process _process;
	private readonly StringBuilder _output = new();

	public SideProcess(string fileName, params string[] args)
	{
		var info = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
		foreach (var arg in args)
		{
			info.ArgumentList.Add(arg);
		}

		// Handlers are attached after Start, but no line is read until BeginOutputReadLine, so
		// none is missed.
		_process = Process.Start(info)!;
		_process.OutputDataReceived += (_, e) => Append(e.Data);
		_process.ErrorDataReceived += (_, e) => Append(e.Data);
		_process.BeginOutputReadLine();
		_process.BeginErrorReadLine();
	}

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

	/// <summary>Waits until the output holds what <paramref name="found"/> looks for.</summary>
	public async Task<string> WaitForOutputAsync(Func<string, bool> found)
	{
		// The predicate is tested before the deadline, so output already present returns at once.
		for (var until = DateTime.UtcNow.AddSeconds(30); !found(Output); await Task.Delay(100))
		{
			if (DateTime.UtcNow > until)
			{
				throw new TimeoutException("Not in the output: " + Output);
			}
		}

		return Output;
	}

	public static async Task WaitForPortAsync(int port)
	{
		for (var until = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(100))
		{
			try
			{
				using var client = new System.Net.Sockets.TcpClient();
				// Refused connections are retried until 30 seconds pass; after that the
				// SocketException escapes.
				await client.ConnectAsync("127.0.0.1", port);
				return;
			}
			catch (System.Net.Sockets.SocketException) when (DateTime.UtcNow < until)
			{
			}
		}
	}

	public void Dispose()
	{
		if (!_process.HasExited)
		{
			// Kill(true) ends the whole process tree, including anything the helper started.
			_process.Kill(true);
		}

		_process.Dispose();
	}

	private void Append(string? line)
	{
		if (line != null)
		{
			lock (_output)
			{
				_output.AppendLine(line);
			}
		}
	}
}
