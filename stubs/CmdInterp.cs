// Stand-in for PRIRORA.CmdInterp, the maker's console command interpreter: a small working
// replacement with the levels, commands and arguments that NetworkConnectionManager adds, and
// Execute, which runs one typed line.

#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

#endregion // Using Directives

namespace PRIRORA.CmdInterp {

	/// <summary>
	/// A named entry of a level. The name's leading capitals are the shortest abbreviation that
	/// is accepted, case-insensitively: CONnections takes con up to connections.
	/// </summary>
	public abstract class CmdEntry {

		protected CmdEntry(string name, string help) {
			Name = name;
			Help = help;
		}

		public string Name {
			get;
		}

		public string Help {
			get;
		}

		/// <summary>
		/// How many leading characters a typed word must have.
		/// </summary>
		internal int AbbreviationLength => Math.Max(1, Name.TakeWhile(char.IsUpper).Count());

		internal bool Matches(string word) {
			return word.Length >= AbbreviationLength && word.Length <= Name.Length
				&& Name.StartsWith(word, StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// An argument of a command, filled by name. Its help text is not shown by this stand-in.
	/// </summary>
	public class OptionalArgument {
		public OptionalArgument(string name, string help) {
			Name = name;
		}

		public string Name {
			get;
		}
	}

	/// <summary>
	/// The argument values typed after a command, by argument name.
	/// </summary>
	public class UserArgumentValues {

		internal UserArgumentValues(Dictionary<string, string> values) {
			m_values = values;
		}

		public bool ArgumentIsPresent(string name) {
			return m_values.ContainsKey(name);
		}

		public bool GetValueForArgument(string name, out string value) {
			return m_values.TryGetValue(name, out value);
		}

		private readonly Dictionary<string, string> m_values;
	}

	public class Cmd : CmdEntry {

		public Cmd(string name, string help, Action action) : this(name, help, args => action()) {
		}

		public Cmd(string name, string help, Action<UserArgumentValues> action, params OptionalArgument[] arguments) : base(name, help) {
			m_action = action;
			m_arguments = arguments;
		}

		/// <summary>
		/// The words fill the arguments in order.
		/// </summary>
		internal void Run(IEnumerable<string> words) {
			var values = m_arguments.Zip(words, (argument, word) => new KeyValuePair<string, string>(argument.Name, word))
				.ToDictionary(pair => pair.Key, pair => pair.Value);
			m_action(new UserArgumentValues(values));
		}

		private readonly Action<UserArgumentValues> m_action;
		private readonly OptionalArgument[] m_arguments;
	}

	public class CmdLevel : CmdEntry {

		public CmdLevel(string name, string help) : base(name, help) {
		}

		public void AddCmd(Cmd cmd) {
			Add(cmd);
		}

		public void AddCmd(CmdLevel level) {
			Add(level);
		}

		/// <summary>
		/// The entry that the word picks; where it fits more than one, the one with the longest
		/// abbreviation (ma picks MAsters before Machines).
		/// </summary>
		internal CmdEntry Find(string word) {
			return m_entries.Where(entry => entry.Matches(word))
				.OrderByDescending(entry => entry.AbbreviationLength)
				.FirstOrDefault();
		}

		internal void PrintHelp() {
			Console.WriteLine($"{Name}: {Help}");
			foreach (var entry in m_entries) {
				Console.WriteLine($"  {entry.Name,-16} {entry.Help}");
			}
		}

		/// <summary>
		/// An entry of the same name is replaced.
		/// </summary>
		private void Add(CmdEntry entry) {
			m_entries.RemoveAll(existing => string.Equals(existing.Name, entry.Name, StringComparison.OrdinalIgnoreCase));
			m_entries.Add(entry);
		}

		private readonly List<CmdEntry> m_entries = new List<CmdEntry>();
	}

	/// <summary>
	/// The console command interpreter: top-level levels, and Execute for a typed line.
	/// </summary>
	public class Interp {

		public CmdLevel FindOrAddLevel(string name, string help) {
			lock (m_root) {
				if (!(m_root.Find(name) is CmdLevel level)) {
					level = new CmdLevel(name, help);
					m_root.AddCmd(level);
				}
				return level;
			}
		}

		/// <summary>
		/// Each word picks a level or command at the current level; the words after a command are
		/// its arguments. A line that stops at a level, or meets an unknown word, prints that
		/// level's names and help texts.
		/// </summary>
		public void Execute(string line) {
			var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			var level = m_root;
			for (var i = 0; i < words.Length; i++) {
				var entry = level.Find(words[i]);
				if (entry is Cmd cmd) {
					cmd.Run(words.Skip(i + 1));
					return;
				}
				if (entry == null) {
					Console.WriteLine($"Unknown command: {words[i]}");
					break;
				}
				level = (CmdLevel)entry;
			}
			level.PrintHelp();
		}

		private readonly CmdLevel m_root = new CmdLevel("Commands", "Top-level commands.");
	}
}
