// Stand-in for PRIRORA.UtilsLib, the maker's utility library: a small working replacement with
// only the members that NetworkConnectionManager calls.

#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

#endregion // Using Directives

namespace PRIRORA.UtilsLib {

	/// <summary>
	/// Keeps a debug name for the current thread. Thread.Name can be set only once for a thread,
	/// and pool threads are reused, so the name is kept in a thread static field instead.
	/// </summary>
	public static class ThreadManager {

		// ****************************
		// Public Operations
		// ****************************

		public static void AddAndSetDebugName(string name) {
			s_debugName = name;
		}

		public static void ClearDebugName() {
			s_debugName = null;
		}

		// ****************************
		// Private Data
		// ****************************
		[ThreadStatic]
		private static string s_debugName;
	}

	/// <summary>
	/// Process wide settings. When UnhandledExceptionsTerminateProcess is set, service code
	/// rethrows the exceptions that it would otherwise only log.
	/// </summary>
	public static class ProcessUtil {
		public static bool UnhandledExceptionsTerminateProcess {
			get;
			set;
		}
	}

	/// <summary>
	/// One T a process, made on first use.
	/// </summary>
	public static class Singleton<T> where T : new() {
		public static T Instance => s_lazy.Value;

		private static readonly Lazy<T> s_lazy = new Lazy<T>(() => new T());
	}

	/// <summary>
	/// Formatting of collections for log and console output.
	/// </summary>
	public static class EnumerableExtensions {

		/// <summary>
		/// Each item formatted by toString, joined with ", ".
		/// </summary>
		public static string ToAllString<T>(this IEnumerable<T> items, Func<T, string> toString) {
			return string.Join(", ", items.Select(toString));
		}

		/// <summary>
		/// Each item's ToString joined by separator; quoted puts each item in double quotes and
		/// bracketed puts the whole list in square brackets.
		/// </summary>
		public static string AsString<T>(this IEnumerable<T> items, bool quoted, bool bracketed, string separator) {
			var text = string.Join(separator, items.Select(item => quoted ? "\"" + item + "\"" : item.ToString()));
			return bracketed ? "[" + text + "]" : text;
		}
	}
}
