// Stand-in for PRIRORA.NetworkDatabaseLib, the maker's network database: a small working
// replacement that keeps the database in one plain text file shared by the processes of this
// machine. Its path comes from PRIRORA_NETWORK_DATABASE (default NetworkDatabase.txt in the
// working directory), and it is read afresh at each lookup. One record a line, split by blanks:
//   endpoint <machine IP> <NetworkComponentType> <service type full name> <URI>
//   machine <machine IP> <MachineRank> <network index>
//   group <NetworkComponentType> <MachineRank,MachineRank...|-> <network index|Any>

#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

#endregion // Using Directives

namespace PRIRORA.NetworkDatabaseLib {

	public enum NetworkComponentType {
		BroadcastAudioServer,
		BroadcastDataServer,
		BroadcastMeterDataManager,
		BroadcastNameManager,
		BroadcastPlayerMeterServer,
		BroadcastProductionManager,
		BroadcastProfileManager,
		BroadcastSourceManager,
		BroadcastTelocatorManager,
		BroadcastUserDefinedManager,
		BroadcastVideoServer,
		BroadcastWeatherServer,
		BroadcastCitationManager,
		BroadcastDalManager,
		BroadcastLogManager,
		BroadcastPlaylistManager,
		BroadcastRecordManager,
		BroadcastWTSMonitor,
		BroadcastFutureEventsManager,
		BroadcastTagManager,
		LiveAudioServer,
		LiveDataServer,
		LiveMeterDataManager,
		LiveNameManager,
		LivePlayerMeterServer,
		LiveProductionManager,
		LiveProfileManager,
		LiveSourceManager,
		LiveStatisticsManager
	}

	public enum MachineRank {
		Primary,
		Secondary
	}

	/// <summary>
	/// The endpoints of the components' services and the machines that they run on.
	/// </summary>
	public class NetworkDatabase {

		// ****************************
		// Public Operations
		// ****************************

		public static NetworkDatabase Instance {
			get;
		} = new NetworkDatabase();

		/// <summary>
		/// This process's own component type.
		/// </summary>
		public NetworkComponentType ComponentType {
			get;
			set;
		}

		/// <summary>
		/// The first endpoint of that machine, component, service and URI scheme, or null.
		/// </summary>
		public Uri FindEndpoint(string serviceType, string scheme, NetworkComponentType componentType, string ipAddress) {
			return FindEndpoints(serviceType, scheme, componentType)
				.Where(endpoint => endpoint.Key == ipAddress)
				.Select(endpoint => endpoint.Value)
				.FirstOrDefault();
		}

		/// <summary>
		/// The first net.tcp endpoint of that component and service on a machine whose rank is in
		/// machineRanks (empty: any rank) and whose network index is networkIndex (null: any).
		/// </summary>
		public Uri FindGroupedEndpoint(string serviceType, NetworkComponentType componentType, MachineRank[] machineRanks, int? networkIndex) {
			var machines = new HashSet<string>(ReadRecords("machine", 4)
				.Where(machine => machineRanks.Length == 0 || machineRanks.Contains((MachineRank)Enum.Parse(typeof(MachineRank), machine[2])))
				.Where(machine => networkIndex == null || int.Parse(machine[3]) == networkIndex.Value)
				.Select(machine => machine[1]));
			return FindEndpoints(serviceType, Uri.UriSchemeNetTcp, componentType)
				.Where(endpoint => machines.Contains(endpoint.Key))
				.Select(endpoint => endpoint.Value)
				.FirstOrDefault();
		}

		/// <summary>
		/// Records an endpoint, replacing the record of the same machine, component, service and
		/// scheme.
		/// </summary>
		public void RegisterEndpoint(string ipAddress, NetworkComponentType componentType, string serviceType, Uri uri) {
			lock (m_fileLock) {
				var path = DatabasePath;
				var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
				lines.RemoveAll(line => {
					var fields = SplitFields(line);
					return fields.Length == 5 && fields[0] == "endpoint" && fields[1] == ipAddress && fields[2] == componentType.ToString()
						&& fields[3] == serviceType && new Uri(fields[4]).Scheme == uri.Scheme;
				});
				lines.Add($"endpoint {ipAddress} {componentType} {serviceType} {uri.AbsoluteUri}");
				File.WriteAllLines(path, lines);
			}
		}

		// ****************************
		// Internal Operations
		// ****************************

		/// <summary>
		/// The fields of every record of that kind with that many fields, in file order.
		/// </summary>
		internal IEnumerable<string[]> ReadRecords(string kind, int fieldCount) {
			var path = DatabasePath;
			if (!File.Exists(path)) {
				return Enumerable.Empty<string[]>();
			}
			return File.ReadAllLines(path)
				.Select(SplitFields)
				.Where(fields => fields.Length == fieldCount && fields[0] == kind)
				.ToList();
		}

		// ****************************
		// Private Operations
		// ****************************

		private static string DatabasePath => Environment.GetEnvironmentVariable("PRIRORA_NETWORK_DATABASE") ?? "NetworkDatabase.txt";

		private static string[] SplitFields(string line) {
			return line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// The endpoints of that component, service and scheme as pairs of machine IP and URI.
		/// </summary>
		private IEnumerable<KeyValuePair<string, Uri>> FindEndpoints(string serviceType, string scheme, NetworkComponentType componentType) {
			return ReadRecords("endpoint", 5)
				.Where(endpoint => endpoint[2] == componentType.ToString() && endpoint[3] == serviceType)
				.Select(endpoint => new KeyValuePair<string, Uri>(endpoint[1], new Uri(endpoint[4])))
				.Where(endpoint => endpoint.Value.Scheme == scheme);
		}

		// ****************************
		// Private Data
		// ****************************
		private readonly object m_fileLock = new object();
	}

	/// <summary>
	/// How one component is resolved through the network group.
	/// </summary>
	public class NetworkGroupResolveData {
		public NetworkComponentType NetworkComponentType {
			get;
			set;
		}

		public HashSet<MachineRank> MachineRanks {
			get;
			set;
		}

		public int? NetworkIndex {
			get;
			set;
		}
	}

	/// <summary>
	/// The network group: which components are resolved through it, from the group records.
	/// </summary>
	public class NetworkGroupManager {

		public static NetworkGroupManager Instance {
			get;
		} = new NetworkGroupManager();

		/// <summary>
		/// The group records, or null when there are none.
		/// </summary>
		public List<NetworkGroupResolveData> GetResolveData() {
			var data = NetworkDatabase.Instance.ReadRecords("group", 4)
				.Select(group => new NetworkGroupResolveData {
					NetworkComponentType = (NetworkComponentType)Enum.Parse(typeof(NetworkComponentType), group[1]),
					MachineRanks = new HashSet<MachineRank>(group[2] == "-" ? new MachineRank[0]
						: group[2].Split(',').Select(rank => (MachineRank)Enum.Parse(typeof(MachineRank), rank))),
					NetworkIndex = group[3] == "Any" ? (int?)null : int.Parse(group[3])
				})
				.ToList();
			return data.Count > 0 ? data : null;
		}
	}
}
