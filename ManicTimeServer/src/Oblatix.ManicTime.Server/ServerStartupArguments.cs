using Oblatix.ManicTime.Server.Host.CommandLineParser;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The command line: the first word is the command (<c>addadmin</c>, <c>initdb</c>; none runs the server),
/// then <c>-u</c>, <c>-p</c>, <c>-noadmin</c>, <c>-wait</c>, <c>-f</c>.
/// </summary>
public class ServerStartupArguments
{
	public ServerStartupArguments(string[] args)
	{
		// a first argument that is an option means no command
		var result = CommandLineParser.Parse(args.Length > 0 && args[0].StartsWith('-') ? args.Prepend("").ToArray() : args);
		// A null parse result or command becomes the empty string, which runs the server.
		// Lower-casing makes the command match in any case.
		Command = result?.Command?.ToLowerInvariant() ?? "";
		var parameters = result?.Parameters ?? new Dictionary<string, string>();
		Username = parameters.GetValueOrDefault(CommandLineParser.UsernameParam.Name);
		Password = parameters.GetValueOrDefault(CommandLineParser.PasswordParam.Name);
		// -noadmin and -wait are flags: only their presence counts, and any value is ignored.
		NoAdmin = parameters.ContainsKey(CommandLineParser.NoAdminParam.Name);
		Wait = parameters.ContainsKey(CommandLineParser.WaitParam.Name);
		ConsoleOutput = parameters.GetValueOrDefault(CommandLineParser.ConsoleOutputParam.Name);
	}

	public string Command { get; }
	public string? Username { get; }
	public string? Password { get; }
	public bool NoAdmin { get; }
	public bool Wait { get; }
	public string? ConsoleOutput { get; }

	public bool AddAdmin => Command == "addadmin";
	public bool InitDb => Command == "initdb";
}
