/*
 * Splits a command line into a command, which is the first argument, and a dictionary of known
 * switches. A switch that takes a value consumes the next argument, and a flag maps to an empty
 * string. Dictionary keys are the lowercased switch names. For example,
 * {"service","-U","bob","-wait"} gives Command "service" with "-u"="bob" and "-wait"="".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Host.CommandLineParser
{
	public class CommandLineParameter
	{
		public string Name { get; }
		public bool HasValue { get; }

		public CommandLineParameter(string name, bool hasValue)
		{
			Name = name;
			HasValue = hasValue;
		}
	}
	
	public class CommandLineParser
	{
		/// <summary>
		/// Each property builds a new instance, so switches are matched by Name and never by
		/// reference.
		/// </summary>
		public static CommandLineParameter NoAdminParam => new CommandLineParameter("-noadmin", false);
		public static CommandLineParameter UsernameParam => new CommandLineParameter("-u", true);
		public static CommandLineParameter PasswordParam => new CommandLineParameter("-p", true);
		public static CommandLineParameter WaitParam => new CommandLineParameter("-wait", false);
		public static CommandLineParameter ConsoleOutputParam => new CommandLineParameter("-f", true);

		private static readonly CommandLineParameter[] _parameters = new[] { UsernameParam, PasswordParam, WaitParam, ConsoleOutputParam, NoAdminParam };

		public static CommandLineParserResult Parse(string[] args)
		{
			// With no arguments there is no command, so callers get null rather than an empty
			// result.
			if (args.Length < 1)
			{
				return null;
			}

			string command = args[0];
			var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			
			for (int i = 1; i < args.Length; i++)
			{
				// Tokens that are not known switch names are silently ignored.
				CommandLineParameter parameter = _parameters.FirstOrDefault(p => p.Name.Equals(args[i], StringComparison.OrdinalIgnoreCase));
				
				if (parameter != null)
				{
					string value = null;

					if (parameter.HasValue)
					{
						// A value switch takes the next token, whatever it is. When it is last on
						// the line, value stays null and the switch is dropped.
						i++;
                        if (args.Length > i)
                        {
							value = args[i];
                        }
					}
					else // Parameter has no value
					{
						value = string.Empty;
					}

					// The first occurrence wins. For "-u a -U b", "-u" keeps "a".
					if (value != null && !parameters.ContainsKey(parameter.Name.ToLower()))
					{
						parameters.Add(parameter.Name.ToLower(), value);
					}
				}
			}

			return new CommandLineParserResult(command, parameters);
		}
	}

	public class CommandLineParserResult
	{
		public string Command { get; }
		public Dictionary<string, string> Parameters { get; }

		public CommandLineParserResult(string command, Dictionary<string, string> parameters)
		{
			Command = command;
			Parameters = parameters;
		}
	}
}
