#region Using Directives

using System;

using PRIRORA.CmdInterp;
using PRIRORA.NetworkDatabaseLib;
using PRIRORA.UtilsLib;

#endregion // Using Directives

namespace PRIRORA.NetworkConnectionManagerLib.Example {

	/// <summary>
	/// A component process's part: it names its own component type, hosts its ConnectionService,
	/// shows the library's events and hands each typed line to the console command interpreter.
	/// </summary>
	public static class Program {

		public static int Main(string[] args) {
			if (args.Length < 1 || args.Length > 2 || !Enum.IsDefined(typeof(NetworkComponentType), args[0])
				|| (args.Length == 2 && args[1] != "tcp")) {
				Console.WriteLine("Usage: mono NetworkConnectionManagerExample.exe <NetworkComponentType> [tcp]");
				return 1;
			}

			NetworkDatabase.Instance.ComponentType = (NetworkComponentType)Enum.Parse(typeof(NetworkComponentType), args[0]);

			var manager = NetworkConnectionManager.Instance;
			manager.DisconnectFromComponent += (sender, e) => Console.WriteLine($"DisconnectFromComponent: {e.Component}");
			manager.ComponentEndpointChanged += (sender, e) => Console.WriteLine($"ComponentEndpointChanged: {e.Component}");
			manager.SurfaceIdChanged += (sender, e) => Console.WriteLine("SurfaceIdChanged");
			manager.StartConnectionService(args.Length == 2);

			string line;
			while ((line = Console.ReadLine()) != null) {
				Singleton<Interp>.Instance.Execute(line);
			}
			return 0;
		}
	}
}
