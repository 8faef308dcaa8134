/*
 * Sets up a manager with a machine, a master, an ignored service and one lookup, then runs "net
 * con" style lines through the Interp interpreter and checks the text each command prints. Execute
 * captures Console.Out around each call, so each command's output is checked on its own.
 */
#region Using Directives

using System;
using System.IO;

using PRIRORA.CmdInterp;
using PRIRORA.NetworkDatabaseLib;
using PRIRORA.UtilsLib;

using Xunit;

#endregion // Using Directives

namespace PRIRORA.NetworkConnectionManagerLib.Tests {

	public class ConsoleCommandTests {

		private const string Service = "PRIRORA.Test.ITestService";

		/// <summary>
		/// Swaps Console.Out for a StringWriter and puts the old writer back in finally, even if
		/// the command throws, so later output in the process still reaches the real console.
		/// </summary>
		private static string Execute(string line) {
			var saved = Console.Out;
			var output = new StringWriter();
			Console.SetOut(output);
			try {
				Singleton<Interp>.Instance.Execute(line);
			} finally {
				Console.SetOut(saved);
			}
			return output.ToString();
		}

		[Fact]
		public void NetworkConnectionsCommandsShowTheManagersState() {
			TestNetwork.Records(
				$"endpoint 127.0.0.1 LiveAudioServer {Service} net.pipe://localhost/a",
				"group LiveDataServer Primary,Secondary Any");
			var manager = new NetworkConnectionManager();
			manager.SetMachineIpAddressForComponentType(NetworkComponentType.LiveNameManager, "127.0.0.7");
			manager.SetEndpointMaster(NetworkComponentType.LiveProfileManager, NetworkComponentType.LiveSourceManager);
			manager.SetServiceToIgnoreEndpointMasterOrMachine(NetworkComponentType.LiveNameManager, Service);
			// This lookup gives the endpoints command a LiveProfileManager entry to report; no
			// master reply arrives, so it is shown as NONE.
			manager.GetEndpointForComponentAndService(NetworkComponentType.LiveProfileManager, Service);

			// The short "net con" forms and the full "network connections" wording both reach the
			// same commands.
			Assert.Contains("Component LiveNameManager is on machine 127.0.0.7 (apart from these services ITestService which stay local)", Execute("net con m"));
			Assert.Contains("For component LiveProfileManager we ask master LiveSourceManager", Execute("net con ma"));
			Assert.Contains("For component LiveNameManager services ITestService will ignore machine/master.", Execute("network connections ignores"));
			var endpoints = Execute($"net con end {Service}");
			Assert.Contains("Component: LiveAudioServer endpoint: net.pipe://localhost/a (Found in database (looked for named pipe))", endpoints);
			Assert.Contains("Component: LiveProfileManager endpoint: NONE (Asked master (LiveSourceManager))", endpoints);
			Assert.Contains("PRIRORA.AssignerService.IAssignerService Endpoints:", Execute("net con e"));
			Assert.Contains("LiveDataServer: Ranks: [Primary,Secondary] | Network Index: Any | Info Source: Loaded", Execute("net con networkgrouped"));
			Assert.Contains("Surface ID is defined locally as Internal:0", Execute("net con su"));
			Assert.Contains("Component LiveSourceManager Client is Disconnected", Execute("net con cl"));
			// With no subcommand, the help text is printed.
			Assert.Contains("Show the master to ask about each component.", Execute("net con"));
		}
	}
}
