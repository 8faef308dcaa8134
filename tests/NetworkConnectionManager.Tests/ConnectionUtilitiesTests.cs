/*
 * Checks that ConnectionUtilities picks the audio server and meter data manager peer types from
 * the component type set on NetworkDatabase.Instance, and puts that shared setting back
 * afterwards.
 */
#region Using Directives

using PRIRORA.NetworkDatabaseLib;

using Xunit;

#endregion // Using Directives

namespace PRIRORA.NetworkConnectionManagerLib.Tests {

	public class ConnectionUtilitiesTests {

		[Theory]
		[InlineData(NetworkComponentType.BroadcastLogManager, NetworkComponentType.BroadcastAudioServer, NetworkComponentType.BroadcastMeterDataManager)]
		[InlineData(NetworkComponentType.LiveStatisticsManager, NetworkComponentType.LiveAudioServer, NetworkComponentType.LiveMeterDataManager)]
		[InlineData((NetworkComponentType)99, NetworkComponentType.LiveAudioServer, NetworkComponentType.LiveMeterDataManager)]
		public void PeersFollowOwnComponentType(NetworkComponentType own, NetworkComponentType audioServer, NetworkComponentType meterDataManager) {
			// ComponentType is process-wide state on the singleton, so it is saved here and
			// restored in finally; otherwise the next test would run as the wrong component.
			var saved = NetworkDatabase.Instance.ComponentType;
			try {
				NetworkDatabase.Instance.ComponentType = own;
				Assert.Equal(audioServer, ConnectionUtilities.MyAudioServerType());
				Assert.Equal(meterDataManager, ConnectionUtilities.MyMeterDataManagerType());
			} finally {
				NetworkDatabase.Instance.ComponentType = saved;
			}
		}
	}
}
