// Stand-in for PRIRORA.NetworkAuthentication, the client of the system's authentication server (a
// sign-in service). This plain stand-in accepts every component and hands out connection indexes
// itself; RequestDisconnect stands for the server's request to drop an address.

#region Using Directives

using System;
using System.Collections.Generic;

using PRIRORA.NetworkDatabaseLib;

#endregion // Using Directives

namespace PRIRORA.NetworkAuthentication {

	public class DisconnectEventArgs : EventArgs {
		public string IpAddress {
			get;
			set;
		}
	}

	public class NetworkAuthenticationClient {

		// ****************************
		// Public Operations
		// ****************************

		public static NetworkAuthenticationClient Instance {
			get;
		} = new NetworkAuthenticationClient();

		/// <summary>
		/// Raised when the authentication server asks this process to drop an IP address.
		/// </summary>
		public event EventHandler<DisconnectEventArgs> PleaseDisconnect;

		/// <summary>
		/// Accepts, and gives each IP address a connection index the first time that it
		/// authenticates (1, 2, ... in order), the same one after.
		/// </summary>
		public bool AuthenticateWithComponent(string ipAddress, NetworkComponentType componentType, out int? connectionIndex) {
			lock (m_connectionIndexes) {
				if (!m_connectionIndexes.TryGetValue(ipAddress, out var index)) {
					index = ++m_lastConnectionIndex;
					m_connectionIndexes.Add(ipAddress, index);
				}
				connectionIndex = index;
				return true;
			}
		}

		/// <summary>
		/// Forgets the connection to that address.
		/// </summary>
		public void CloseConnection(string ipAddress, string componentTypeName) {
			lock (m_connectionIndexes) {
				m_connectionIndexes.Remove(ipAddress);
			}
		}

		/// <summary>
		/// Stands for the authentication server's request to disconnect from an address.
		/// </summary>
		public void RequestDisconnect(string ipAddress) {
			PleaseDisconnect?.Invoke(this, new DisconnectEventArgs { IpAddress = ipAddress });
		}

		// ****************************
		// Private Data
		// ****************************
		private readonly Dictionary<string, int> m_connectionIndexes = new Dictionary<string, int>();
		private int m_lastConnectionIndex;
	}
}
