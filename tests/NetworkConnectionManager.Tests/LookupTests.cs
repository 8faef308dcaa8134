/*
 * Exercises how NetworkConnectionManager resolves an endpoint URI for a component type and service
 * name from records in the shared test database file. Tests cover local lookup, a machine set per
 * component, services that ignore master and machine, network groups, authenticated lookup and
 * waiting for a record to appear. Each test builds its own manager.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using PRIRORA.NetworkAuthentication;
using PRIRORA.NetworkDatabaseLib;

using Xunit;

#endregion // Using Directives

namespace PRIRORA.NetworkConnectionManagerLib.Tests {

	public class LookupTests {

		private const string Service = "PRIRORA.Test.ITestService";

		public LookupTests() {
			TestNetwork.Records(
				$"endpoint 127.0.0.1 LiveAudioServer {Service} net.tcp://127.0.0.1:9001/a",
				$"endpoint 127.0.0.1 LiveAudioServer {Service} net.pipe://localhost/a",
				$"endpoint 127.0.0.3 LiveAudioServer {Service} net.tcp://127.0.0.3:9003/a",
				$"endpoint 127.0.0.3 LiveAudioServer {Service} net.pipe://localhost/c");
		}

		[Fact]
		public void LocalLookupFindsNamedPipeBeforeTcp() {
			var manager = new NetworkConnectionManager();

			Assert.Equal("net.pipe://localhost/a", manager.GetEndpointForComponentAndService(NetworkComponentType.LiveAudioServer, Service).AbsoluteUri);
			Assert.Equal("net.tcp://127.0.0.1:9001/a", manager.GetEndpointForComponentAndService(NetworkComponentType.LiveAudioServer, Service, Uri.UriSchemeNetTcp).AbsoluteUri);
			Assert.Null(manager.GetEndpointForComponentAndService(NetworkComponentType.LiveDataServer, Service));
		}

		[Fact]
		public void MachineSetForComponentIsLookedUpOverTcpOnly() {
			var manager = new NetworkConnectionManager();
			var changed = new ConcurrentQueue<NetworkComponentType>();
			manager.ComponentEndpointChanged += (sender, e) => changed.Enqueue(e.Component);

			manager.SetMachineIpAddressForComponentType(NetworkComponentType.LiveAudioServer, "127.0.0.3");
			// Once a machine is set, its TCP record is chosen rather than the named pipe on
			// 127.0.0.3.
			Assert.Equal("net.tcp://127.0.0.3:9003/a", manager.GetEndpointForComponentAndService(NetworkComponentType.LiveAudioServer, Service).AbsoluteUri);
			Assert.True(TestNetwork.WaitUntil(() => changed.Contains(NetworkComponentType.LiveAudioServer)));

			// A machine with no TCP record gives null: the local lookup is not tried.
			manager.SetMachineIpAddressForComponentType(NetworkComponentType.LiveAudioServer, "127.0.0.4");
			Assert.Null(manager.GetEndpointForComponentAndService(NetworkComponentType.LiveAudioServer, Service));

			manager.SetNoMachineMachineForComponentType(NetworkComponentType.LiveAudioServer);
			Assert.Null(manager.GetEndpointForComponentAndService(NetworkComponentType.LiveAudioServer, Service));

			manager.ClearMachineIpAddressForComponentType(NetworkComponentType.LiveAudioServer);
			Assert.Equal("net.pipe://localhost/a", manager.GetEndpointForComponentAndService(NetworkComponentType.LiveAudioServer, Service).AbsoluteUri);
			// Four changes: the two machine settings, the no-machine setting and the Clear each
			// raise ComponentEndpointChanged.
			Assert.True(TestNetwork.WaitUntil(() => changed.Count == 4));
		}

		[Fact]
		public void ServiceThatIgnoresMasterAndMachineIsResolvedLocally() {
			var manager = new NetworkConnectionManager();
			manager.SetEndpointMaster(NetworkComponentType.LiveAudioServer, NetworkComponentType.LiveNameManager);
			manager.SetMachineIpAddressForComponentType(NetworkComponentType.LiveAudioServer, "127.0.0.3");
			manager.SetServiceToIgnoreEndpointMasterOrMachine(NetworkComponentType.LiveAudioServer, Service);

			Assert.Equal("net.pipe://localhost/a", manager.GetEndpointForComponentAndService(NetworkComponentType.LiveAudioServer, Service).AbsoluteUri);
			// A master is set only once.
			Assert.Throws<ArgumentException>(() => manager.SetEndpointMaster(NetworkComponentType.LiveAudioServer, NetworkComponentType.LiveDataServer));
		}

		[Fact]
		public void NetworkGroupPicksEndpointByMachineRankAndNetworkIndex() {
			TestNetwork.Records(
				"machine 127.0.0.2 Primary 1",
				"machine 127.0.0.3 Secondary 2",
				$"endpoint 127.0.0.2 LiveDataServer {Service} net.tcp://127.0.0.2:9002/a",
				$"endpoint 127.0.0.3 LiveDataServer {Service} net.tcp://127.0.0.3:9003/a",
				$"endpoint 127.0.0.2 LiveNameManager {Service} net.tcp://127.0.0.2:9002/b",
				$"endpoint 127.0.0.3 LiveNameManager {Service} net.tcp://127.0.0.3:9003/b",
				"group LiveDataServer Secondary Any",
				"group LiveNameManager - 2");
			var manager = new NetworkConnectionManager();
			manager.SetResolveComponentUsingNetworkGroup(NetworkComponentType.LiveDataServer, MachineRank.Primary);
			manager.SetResolveComponentUsingNetworkGroup(NetworkComponentType.LiveNameManager, MachineRank.Primary);

			// The loaded group records win over the later calls.
			Assert.Equal("net.tcp://127.0.0.3:9003/a", manager.GetEndpointForComponentAndService(NetworkComponentType.LiveDataServer, Service).AbsoluteUri);
			Assert.Equal("net.tcp://127.0.0.3:9003/b", manager.GetEndpointForComponentAndService(NetworkComponentType.LiveNameManager, Service).AbsoluteUri);
			// Records rewrote the file, so LiveAudioServer no longer has any endpoint.
			Assert.Null(manager.GetEndpointForComponentAndService(NetworkComponentType.LiveAudioServer, Service));
		}

		[Fact]
		public void AuthenticatedLookupTakesConnectionIndexAsSurfaceId() {
			TestNetwork.Records(
				$"endpoint 127.0.0.1 LiveAudioServer {Service} net.tcp://127.0.0.1:9001/a",
				$"endpoint 127.0.0.1 LiveDataServer {Service} net.tcp://localhost:9002/a",
				$"endpoint 127.0.0.1 LiveNameManager {Service} net.pipe://localhost/b");
			var manager = new NetworkConnectionManager();

			Assert.Equal("net.tcp://127.0.0.1:9001/a", manager.GetAuthenticatedEndpointForComponentAndService(NetworkComponentType.LiveAudioServer, Service).AbsoluteUri);
			NetworkAuthenticationClient.Instance.AuthenticateWithComponent("127.0.0.1", NetworkComponentType.LiveAudioServer, out var connectionIndex);
			Assert.Equal(connectionIndex, manager.GetSurfaceId().Value.ConnectionIndex);

			// The TCP record with host localhost gives null for an authenticated lookup, while the
			// named pipe record resolves.
			Assert.Null(manager.GetAuthenticatedEndpointForComponentAndService(NetworkComponentType.LiveDataServer, Service));
			Assert.Equal("net.pipe://localhost/b", manager.GetAuthenticatedEndpointForComponentAndService(NetworkComponentType.LiveNameManager, Service).AbsoluteUri);
		}

		[Fact]
		public void WaitForComponentAndServiceWaitsForTheEndpoint() {
			var manager = new NetworkConnectionManager();
			var path = Environment.GetEnvironmentVariable("PRIRORA_NETWORK_DATABASE");
			// The record is appended half a second later to the file named by the environment
			// variable, so the 5 second wait should see it. LiveNameManager never gets a record,
			// so its 1.5 second wait returns false.
			Task.Delay(500).ContinueWith(task => File.AppendAllLines(path, new[] { $"endpoint 127.0.0.1 LiveDataServer {Service} net.pipe://localhost/d" }));

			Assert.True(manager.WaitForComponentAndService(NetworkComponentType.LiveDataServer, Service, 5000));
			Assert.False(manager.WaitForComponentAndService(NetworkComponentType.LiveNameManager, Service, 1500));
		}
	}
}
