#region Using Directives

using System;
using System.IO;
using System.Threading;

using PRIRORA.NetworkDatabaseLib;

#endregion // Using Directives

namespace PRIRORA.NetworkConnectionManagerLib.Tests {

	/// <summary>
	/// The tests' network: one temporary database file for the test run, named by
	/// PRIRORA_NETWORK_DATABASE, and the process's own ConnectionService as a master on 127.0.0.1.
	/// </summary>
	internal static class TestNetwork {

		public const NetworkComponentType Master = NetworkComponentType.LiveProductionManager;

		static TestNetwork() {
			Environment.SetEnvironmentVariable("PRIRORA_NETWORK_DATABASE", s_path);
			Environment.SetEnvironmentVariable("PRIRORA_MAIN_IP_ADDRESS", null);
			// Under Mono a callback that expects a reply holds its pool thread until it times out
			// (see the README), so the pool starts with room for them.
			ThreadPool.SetMinThreads(64, 64);
		}

		/// <summary>
		/// Writes the database file: the master's own endpoints, once it is started, then records.
		/// </summary>
		public static void Records(params string[] records) {
			File.WriteAllLines(s_path, s_masterRecords);
			File.AppendAllLines(s_path, records);
		}

		/// <summary>
		/// Starts NetworkConnectionManager.Instance's ConnectionService as component Master, once.
		/// </summary>
		public static void StartMaster() {
			lock (s_path) {
				if (s_masterRecords.Length == 0) {
					Records();
					NetworkDatabase.Instance.ComponentType = Master;
					NetworkConnectionManager.Instance.StartConnectionService(true);
					s_masterRecords = File.ReadAllLines(s_path);
				}
			}
		}

		/// <summary>
		/// Polls until the condition holds or 15 seconds pass, and returns whether it held.
		/// </summary>
		public static bool WaitUntil(Func<bool> condition) {
			var start = Environment.TickCount;
			while (!condition()) {
				if (Environment.TickCount - start > 15000) {
					return false;
				}
				Thread.Sleep(100);
			}
			return true;
		}

		private static readonly string s_path = Path.GetTempFileName();
		private static string[] s_masterRecords = new string[0];
	}
}
