// Stand-in for PRIRORA.NetworkUtils, the maker's network helpers: a small working replacement with
// only the members that NetworkConnectionManager calls. No adapter scan: the main IP address comes
// from a setting, so nothing here sends to any address but loopback.

#region Using Directives

using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;

using PRIRORA.NetworkTypes.NetworkConnectionServiceTypes;

#endregion // Using Directives

namespace PRIRORA.NetworkUtils {

	/// <summary>
	/// This machine's network identity. Made through Singleton&lt;HostNetworkInfo&gt;.
	/// </summary>
	public class HostNetworkInfo {

		/// <summary>
		/// The value of PRIRORA_MAIN_IP_ADDRESS, or null when it is unset.
		/// </summary>
		public string GetMainIpAddress() {
			return Environment.GetEnvironmentVariable("PRIRORA_MAIN_IP_ADDRESS");
		}
	}

	public static class IpAddressUtils {

		/// <summary>
		/// True only for a dotted IPv4 address that an adapter can hold: not 0.0.0.0, loopback,
		/// link-local 169.254.x.x, multicast or 255.255.255.255.
		/// </summary>
		public static bool IsLegalAdapterIpv4Address(string ipAddress) {
			if (ipAddress == null) {
				return false;
			}
			var parts = ipAddress.Split('.');
			if (parts.Length != 4 || parts.Any(part => part.Length == 0 || !part.All(char.IsDigit))) {
				return false;
			}
			if (!IPAddress.TryParse(ipAddress, out var address) || address.AddressFamily != AddressFamily.InterNetwork) {
				return false;
			}
			var bytes = address.GetAddressBytes();
			return !address.Equals(IPAddress.Any)
				&& !IPAddress.IsLoopback(address)
				&& !(bytes[0] == 169 && bytes[1] == 254)
				&& !(bytes[0] >= 224 && bytes[0] <= 239)
				&& !address.Equals(IPAddress.Broadcast);
		}
	}

	public static class ExpBackoffThrottler {

		/// <summary>
		/// False at 1, 2, 4, 8, ... failures and true between, so a repeated warning is written
		/// less and less often.
		/// </summary>
		public static bool ShouldThrottle(int failures) {
			return (failures & (failures - 1)) != 0;
		}
	}
}

namespace PRIRORA.NetworkUtils.Platform {

	/// <summary>
	/// The base class of managed services: answers the peer heartbeat.
	/// </summary>
	public class KeepAliveService : IKeepAlive {

		public void KeepAlive() {
		}

		/// <summary>
		/// The scheme of the address that the current call came in on.
		/// </summary>
		protected string GetCallersScheme() {
			return OperationContext.Current.Channel.LocalAddress.Uri.Scheme;
		}
	}
}
