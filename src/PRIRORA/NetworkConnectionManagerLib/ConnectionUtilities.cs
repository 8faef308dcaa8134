/*
 * Picks the broadcast or live variant of a sibling component. It checks which of two sets contains
 * the local process's NetworkDatabase.Instance.ComponentType. For example, a process of type
 * BroadcastLogManager gets BroadcastAudioServer from MyAudioServerType, and LiveStatisticsManager
 * gets LiveAudioServer. A type found in neither set falls back to the live variant and traces an
 * error. The sets share no members, so the order of the two checks does not change the result.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;

using PRIRORA.NetworkDatabaseLib;

using PRIRORA.Severity;

#endregion

namespace PRIRORA.NetworkConnectionManagerLib {
	#region ConnectionUtilities
	/* ***************************************************************** */
	public static class ConnectionUtilities {

		public static NetworkComponentType MyAudioServerType() {
			// Live is the default and is also the fallback result when neither set matches.
			NetworkComponentType rc = NetworkComponentType.LiveAudioServer;
			if(s_broadcastCompTypes.Contains(NetworkDatabase.Instance.ComponentType)) {
				rc = NetworkComponentType.BroadcastAudioServer;
			} else if(s_liveCompTypes.Contains(NetworkDatabase.Instance.ComponentType)) {
				rc = NetworkComponentType.LiveAudioServer;
			} else {
				s_trace.TraceEvent(TraceEventType.Error, 0, "MyAudioServerType: Could not determine the Audio Server type - guessing LiveAudioServer.");
			}
			return rc;
		}

		public static NetworkComponentType MyMeterDataManagerType() {
			// Same selection as MyAudioServerType, mapped to meter data manager types. A type in
			// neither set gets LiveMeterDataManager plus an error trace.
			NetworkComponentType rc = NetworkComponentType.LiveMeterDataManager;
			if (s_broadcastCompTypes.Contains(NetworkDatabase.Instance.ComponentType)) {
				rc = NetworkComponentType.BroadcastMeterDataManager;
			} else if (s_liveCompTypes.Contains(NetworkDatabase.Instance.ComponentType)) {
				rc = NetworkComponentType.LiveMeterDataManager;
			} else {
				s_trace.TraceEvent(TraceEventType.Error, 0, "MyMeterDataManagerType: Could not determine the MeterDataManager type - guessing LiveMeterDataManager.");
			}
			return rc;
		}

		// ****************************
		// Private Data
		// ****************************
		private static readonly SeverityTraceSource s_trace = new SeverityTraceSource("ConnectionUtilities");

		/// <summary>
		/// Holds 20 broadcast types. A new broadcast component type must be added here, or its
		/// processes get the live variant and an error trace.
		/// </summary>
		private static readonly HashSet<NetworkComponentType> s_broadcastCompTypes = new HashSet<NetworkComponentType> {
			NetworkComponentType.BroadcastAudioServer,
			NetworkComponentType.BroadcastDataServer,
			NetworkComponentType.BroadcastMeterDataManager,
			NetworkComponentType.BroadcastNameManager,
			NetworkComponentType.BroadcastPlayerMeterServer,
			NetworkComponentType.BroadcastProductionManager,
			NetworkComponentType.BroadcastProfileManager,
			NetworkComponentType.BroadcastSourceManager,
			NetworkComponentType.BroadcastTelocatorManager,
			NetworkComponentType.BroadcastUserDefinedManager,
			NetworkComponentType.BroadcastVideoServer,
			NetworkComponentType.BroadcastWeatherServer,
			NetworkComponentType.BroadcastCitationManager,
			NetworkComponentType.BroadcastDalManager,
			NetworkComponentType.BroadcastLogManager,
			NetworkComponentType.BroadcastPlaylistManager,
			NetworkComponentType.BroadcastRecordManager,
			NetworkComponentType.BroadcastWTSMonitor,
			NetworkComponentType.BroadcastFutureEventsManager,
			NetworkComponentType.BroadcastTagManager
		};

		/// <summary>
		/// Holds 9 live types. A live type missing here, such as a live video server, falls through
		/// to the error branch and still gets the live default.
		/// </summary>
		private static readonly HashSet<NetworkComponentType> s_liveCompTypes = new HashSet<NetworkComponentType> {
			NetworkComponentType.LiveAudioServer,
			NetworkComponentType.LiveDataServer,
			NetworkComponentType.LiveMeterDataManager,
			NetworkComponentType.LiveNameManager,
			NetworkComponentType.LivePlayerMeterServer,
			NetworkComponentType.LiveProductionManager,
			NetworkComponentType.LiveProfileManager,
			NetworkComponentType.LiveSourceManager,
			NetworkComponentType.LiveStatisticsManager
		};

	}
	#endregion
}
