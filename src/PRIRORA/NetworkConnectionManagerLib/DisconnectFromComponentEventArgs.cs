/*
 * Event arguments holding the network component type to disconnect from.
 */
using System;

using PRIRORA.NetworkDatabaseLib;

namespace PRIRORA.NetworkConnectionManagerLib {
	public class DisconnectFromComponentEventArgs : EventArgs {
		public NetworkComponentType Component {
			get;
			set;
		}
	}
}
