/*
 * Reads commands from standard input until the input ends or a line reads quit, and drives one
 * factory and the interface chosen last. Each line is split into words and checked against
 * ARGUMENTS for a known command and enough arguments. Every command but list and create also needs
 * a current interface. Parse and interface errors are printed, and the loop goes on. Each
 * interface made is kept in created until it is disposed, so those still alive at the end are
 * disposed before the factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DMXLIB;

namespace org.symefen.lumos.Kernel.DMX.Example
{
	/// <summary>
	/// Does the host's part: loads the factory and drives it and its interfaces by commands typed
	/// on standard input, one a line.
	/// </summary>
	public static class Program
	{
		private const string USAGE = "commands: list | create <serial> | out <port> | in <port> | enable | disable | send <port> <address> <value>... | get <port> <address> <count> | param <name> [<value>] | challenge <hex> | dispose | quit";

		/// <summary>
		/// each command with the number of arguments that it needs
		/// </summary>
		private static readonly Dictionary<string, int> ARGUMENTS = new Dictionary<string, int>
		{
			{ "list", 0 }, { "create", 1 }, { "out", 1 }, { "in", 1 }, { "enable", 0 }, { "disable", 0 },
			{ "send", 3 }, { "get", 3 }, { "param", 1 }, { "challenge", 1 }, { "dispose", 0 }
		};

		public static void Main()
		{
			FendezoFactory factory = new FendezoFactory();
			factory.initialize();
			List<AbstractDMXInterface> created = new List<AbstractDMXInterface>();
			AbstractDMXInterface current = null;
			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				// Runs of spaces count as one separator, but tabs stay inside a word.
				string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0)
				{
					continue;
				}
				// Extra words pass this check: "send 0 10" has two arguments where three are
				// needed and prints USAGE, while "quit now" is an unknown command.
				if (!ARGUMENTS.TryGetValue(words[0], out int needed) || words.Length - 1 < needed)
				{
					Console.WriteLine(USAGE);
					continue;
				}
				if (current == null && words[0] != "list" && words[0] != "create")
				{
					Console.WriteLine("no interface: create one first");
					continue;
				}
				try
				{
					switch (words[0])
					{
						case "list":
							foreach (DMXInterfaceMetadata meta in factory.Interfaces.Concat(factory.SupportedInterfaces))
							{
								Console.WriteLine("{0} {1} {2} {3}", meta.InterfaceID, meta.ModelID, meta.SerialNr, meta.PortMetadata.Count);
							}
							break;
						case "create":
							// The first listed entry whose serial matches is used, and a new
							// create replaces current. The earlier interface stays in created, so
							// it is still disposed at exit.
							DMXInterfaceMetadata wanted = factory.Interfaces.FirstOrDefault(meta => meta.SerialNr == words[1]);
							current = wanted == null ? null : factory.CreateInterface(wanted) as AbstractDMXInterface;
							if (current != null)
							{
								created.Add(current);
								current.DMXInChanged += (port, address, value) => Console.WriteLine("in {0} {1} {2}", port, address, value);
							}
							Console.WriteLine(current == null ? "none" : current.Metadata.InterfaceID);
							break;
						case "out":
						case "in":
							// One port gets both states at once: "out 0" sets output true and
							// input false, and "in 0" does the reverse.
							current.SetOutputState(int.Parse(words[1]), words[0] == "out");
							current.SetInputState(int.Parse(words[1]), words[0] == "in");
							break;
						case "enable":
						case "disable":
							current.Enabled = words[0] == "enable";
							break;
						case "send":
							// The values from the fourth word on must each parse as a byte, so
							// "300" throws OverflowException and is reported by the catch below.
							current.SendDMX(int.Parse(words[1]), int.Parse(words[2]), words.Skip(3).Select(byte.Parse).ToArray());
							break;
						case "get":
							Console.WriteLine(string.Join(" ", current.GetDMX(int.Parse(words[1]), int.Parse(words[2]), int.Parse(words[3]))));
							break;
						case "param":
							// With only a name the value is read. With more words they are joined
							// by single spaces and passed as one string, and the returned bool is
							// printed.
							Console.WriteLine(words.Length == 2 ? current.GetParameter(words[1]) : current.SetParameter(words[1], string.Join(" ", words.Skip(2))));
							break;
						case "challenge":
							// A null answer is printed as an empty line.
							Console.WriteLine(Convert.ToHexString(current.AnswerClientChallenge(Convert.FromHexString(words[1])) ?? new byte[0]));
							break;
						case "dispose":
							current.Dispose();
							// Taken out of created so the loop at exit doesn't dispose it a second
							// time.
							created.Remove(current);
							current = null;
							break;
					}
				}
				catch (Exception e)
				{
					Console.WriteLine("{0}: {1}", e.GetType().Name, e.Message);
				}
			}
			foreach (AbstractDMXInterface dmxInterface in created)
			{
				dmxInterface.Dispose();
			}
			factory.Dispose();
		}
	}
}
