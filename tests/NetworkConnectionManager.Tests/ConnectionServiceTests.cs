/*
 * Tests NetworkConnectionManager against the ConnectionService hosted by Instance for
 * TestNetwork.Master. xUnit runs the constructor before each test, so the master is started and
 * the endpoint records are written first. One test resolves endpoints through a master, one calls
 * the service from a duplex client, and one has the surface ID fetched from the master and
 * refreshed on its notice.
 */
#region Using Directives

using System;
using System.Threading;

using PRIRORA.NetworkClientManagerLib;
using PRIRORA.NetworkDatabaseLib;
using PRIRORA.NetworkTypes;

using Xunit;

#endregion // Using Directives

namespace PRIRORA.NetworkConnectionManagerLib.Tests {

	/// <summary>
	/// The ConnectionService of NetworkConnectionManager.Instance, component TestNetwork.Master,
	/// reached over net.tcp on 127.0.0.1.
	/// </summary>
	public class ConnectionServiceTests {

		private const string Service = "PRIRORA.Test.ITestService";

		public ConnectionServiceTests() {
			TestNetwork.StartMaster();
			// LiveAudioServer has this service on both net.tcp and net.pipe, while PipeOnly has
			// only a pipe endpoint, so a TCP-scheme lookup is expected to find nothing for
			// PipeOnly.
			TestNetwork.Records(
				$"endpoint 127.0.0.1 LiveAudioServer {Service} net.tcp://127.0.0.1:9001/a",
				$"endpoint 127.0.0.1 LiveAudioServer {Service} net.pipe://localhost/a",
				"endpoint 127.0.0.1 LiveAudioServer PipeOnly net.pipe://localhost/b");
		}

		[Fact]
		public void MasterResolvesEndpointOverWcfAndItsAnswerIsFinal() {
			// A fresh manager, not Instance, so the master settings made here belong to this
			// manager alone.
			var manager = new NetworkConnectionManager();
			manager.SetMachineIpAddressForComponentType(TestNetwork.Master, "127.0.0.1");
			manager.SetEndpointMaster(NetworkComponentType.LiveAudioServer, TestNetwork.Master);

			// The master answers in the caller's scheme, TCP, where a local lookup finds the pipe.
			Uri uri = null;
			// WaitUntil repeats the lookup until it yields a URI, and uri keeps the last value
			// assigned.
			Assert.True(TestNetwork.WaitUntil(() => (uri = manager.GetEndpointForComponentAndService(NetworkComponentType.LiveAudioServer, Service)) != null));
			Assert.Equal("net.tcp://127.0.0.1:9001/a", uri.AbsoluteUri);
			Assert.Null(manager.GetEndpointForComponentAndService(NetworkComponentType.LiveAudioServer, "PipeOnly"));
		}

		[Fact]
		public void ConnectionServiceAnswersOverWcf() {
			var uri = NetworkDatabase.Instance.FindEndpoint(typeof(IConnectionService).ToString(), Uri.UriSchemeNetTcp, TestNetwork.Master, "127.0.0.1");
			// DuplexManagedClient does not throw on a failed connection, so ConnectedOk is checked
			// before any call.
			var client = new DuplexManagedClient<IConnectionService, IConnectionServiceCallback>(new ConnectionServiceCallback(), uri);
			try {
				Assert.True(client.ConnectedOk);
				Assert.Equal(2, client.Client.ConnectionVersion());
				Assert.Equal("net.tcp://127.0.0.1:9001/a", client.Client.GetEndpointForComponentAndService("LiveAudioServer", "LiveAudioServer", Service, false));
				Assert.Null(client.Client.GetEndpointForComponentAndService("LiveAudioServer", "NoSuchComponent", Service, false));
				// The cast uses SurfaceId's explicit conversion lifted to nullable, so null stays
				// null; Internal with index 8 gives (0 << 8) | 8 = 8.
				Assert.Equal((short?)NetworkConnectionManager.Instance.GetSurfaceId(), client.Client.GetSurfaceIdOfComponent("LiveAudioServer"));

				// A subscriber is told of an endpoint change; its callback hands the notice on to
				// Instance, which takes it from its master.
				var changed = 0;
				NetworkConnectionManager.Instance.ComponentEndpointChanged += (sender, e) => {
					if (e.Component == NetworkComponentType.LiveStatisticsManager) {
						Interlocked.Increment(ref changed);
					}
				};
				NetworkConnectionManager.Instance.SetEndpointMaster(NetworkComponentType.LiveStatisticsManager, TestNetwork.Master);
				client.Client.Subscribe("LiveAudioServer");
				// Clearing this machine IP is the change that the notices are expected to report.
				NetworkConnectionManager.Instance.ClearMachineIpAddressForComponentType(NetworkComponentType.LiveStatisticsManager);
				Assert.True(TestNetwork.WaitUntil(() => changed >= 2));
			} finally {
				client.Close();
			}
		}

		[Fact]
		public void SurfaceIdIsAskedOfTheMasterAndItsNoticeClearsTheCachedOne() {
			var manager = new NetworkConnectionManager();
			manager.SetMachineIpAddressForComponentType(TestNetwork.Master, "127.0.0.1");
			manager.SetSurfaceIdMaster(TestNetwork.Master);
			NetworkConnectionManager.Instance.SetConnectionIndex(8);

			Assert.True(TestNetwork.WaitUntil(() => manager.GetSurfaceId() != null));
			Assert.Equal(new SurfaceId(ConnectivityMode.Internal, 8), manager.GetSurfaceId());

			NetworkConnectionManager.Instance.SetConnectionIndex(9);
			// A notice naming another component keeps the cached ID 8, even though the master's
			// index is now 9.
			manager.SurfaceIdForComponentChangedNotification("LiveDataServer", null);
			Assert.Equal(new SurfaceId(ConnectivityMode.Internal, 8), manager.GetSurfaceId());
			// A notice naming the master's component drops the cached ID, so a later GetSurfaceId
			// fetches 9.
			manager.SurfaceIdForComponentChangedNotification(TestNetwork.Master.ToString(), null);
			Assert.True(TestNetwork.WaitUntil(() => manager.GetSurfaceId()?.ConnectionIndex == 9));
		}
	}
}
