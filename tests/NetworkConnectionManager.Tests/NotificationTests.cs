/*
 * Checks the events NetworkConnectionManager raises on endpoint change notices, local surface id
 * changes and disconnects. Events go into concurrent queues and are awaited by polling, then a
 * short sleep lets any extra events arrive before the exact contents are compared.
 */
#region Using Directives

using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

using PRIRORA.NetworkAuthentication;
using PRIRORA.NetworkDatabaseLib;
using PRIRORA.NetworkTypes;

using Xunit;

#endregion // Using Directives

namespace PRIRORA.NetworkConnectionManagerLib.Tests {

	public class NotificationTests {

		private const string Service = "PRIRORA.Test.ITestService";

		[Fact]
		public void EndpointChangeNoticeCountsOnlyFromTheMasterOfTheChangedComponent() {
			var manager = new NetworkConnectionManager();
			var changed = new ConcurrentQueue<NetworkComponentType>();
			manager.ComponentEndpointChanged += (sender, e) => changed.Enqueue(e.Component);
			manager.SetEndpointMaster(NetworkComponentType.LiveAudioServer, NetworkComponentType.LiveNameManager);

			// Only the last call counts. The first sender is not LiveAudioServer's master, the
			// second changed component has no master set, and the third sender is unknown.
			manager.EndpointForComponentChangedNotification("LiveDataServer", "LiveAudioServer");
			manager.EndpointForComponentChangedNotification("LiveNameManager", "LiveDataServer");
			manager.EndpointForComponentChangedNotification("NoSuchComponent", "LiveAudioServer");
			manager.EndpointForComponentChangedNotification("LiveNameManager", "LiveAudioServer");

			Assert.True(TestNetwork.WaitUntil(() => changed.Count > 0));
			Thread.Sleep(200);
			Assert.Equal(new[] { NetworkComponentType.LiveAudioServer }, changed.ToArray());
		}

		[Fact]
		public void LocalSurfaceIdChangesRaiseSurfaceIdChanged() {
			var manager = new NetworkConnectionManager();
			var raised = 0;
			manager.SurfaceIdChanged += (sender, e) => Interlocked.Increment(ref raised);

			// Each of the three changes raises SurfaceIdChanged once: the mode is set with the
			// index defaulting to 0, the index becomes 5, and the id is cleared.
			manager.SetConnectivityMode(ConnectivityMode.External);
			Assert.Equal(new SurfaceId(ConnectivityMode.External, 0), manager.GetSurfaceId());
			manager.SetConnectionIndex(5);
			Assert.Equal(new SurfaceId(ConnectivityMode.External, 5), manager.GetSurfaceId());
			manager.ClearSurfaceId();
			Assert.Null(manager.GetSurfaceId());
			Assert.Equal(3, raised);

			// Called from the retry once an index is set, then at once.
			var calls = new ConcurrentQueue<SurfaceId?>();
			// The id is cleared here, so the callback waits until SetConnectionIndex supplies one,
			// keeping the External mode set earlier.
			manager.GetSurfaceIdCallbackAlways((state, surfaceId) => calls.Enqueue(surfaceId), null);
			Assert.Empty(calls);
			manager.SetConnectionIndex(7);
			Assert.True(TestNetwork.WaitUntil(() => calls.Count == 1));
			manager.GetSurfaceIdCallbackAlways((state, surfaceId) => calls.Enqueue(surfaceId), null);
			// The sleep gives the second request time to finish; both calls must report External
			// with index 7.
			Thread.Sleep(5500);
			Assert.Equal(new SurfaceId?[] { new SurfaceId(ConnectivityMode.External, 7), new SurfaceId(ConnectivityMode.External, 7) }, calls.ToArray());
		}

		[Fact]
		public void DisconnectsMarkComponentsNotReachableAndRaiseDisconnectFromComponent() {
			TestNetwork.Records(
				$"endpoint 127.0.0.5 LiveAudioServer {Service} net.tcp://127.0.0.5:9005/a",
				$"endpoint 127.0.0.6 LiveDataServer {Service} net.tcp://127.0.0.6:9006/a",
				$"endpoint 127.0.0.1 LiveAudioServer {Service} net.pipe://localhost/a");
			var manager = new NetworkConnectionManager();
			manager.SetMachineIpAddressForComponentType(NetworkComponentType.LiveAudioServer, "127.0.0.5");
			manager.SetMachineIpAddressForComponentType(NetworkComponentType.LiveDataServer, "127.0.0.6");

			NetworkAuthenticationClient.Instance.RequestDisconnect("127.0.0.5");
			Assert.Null(manager.GetEndpointForComponentAndService(NetworkComponentType.LiveAudioServer, Service));
			Assert.NotNull(manager.GetEndpointForComponentAndService(NetworkComponentType.LiveDataServer, Service));

			var disconnected = new ConcurrentQueue<NetworkComponentType>();
			manager.DisconnectFromComponent += (sender, e) => disconnected.Enqueue(e.Component);
			// Only the second call raises DisconnectFromComponent, because the unknown name is
			// dropped.
			manager.DisconnectionRequest("LiveDataServer", "NoSuchComponent");
			manager.DisconnectionRequest("LiveDataServer", "LiveAudioServer");
			Assert.True(TestNetwork.WaitUntil(() => disconnected.Count > 0));
			Thread.Sleep(200);
			Assert.Equal(new[] { NetworkComponentType.LiveAudioServer }, disconnected.ToArray());
		}
	}
}
