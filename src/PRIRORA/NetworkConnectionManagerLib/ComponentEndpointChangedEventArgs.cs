/*
 * Event arguments carrying one settable network component type for subscribers.
 */
using System;
using PRIRORA.NetworkDatabaseLib;

namespace PRIRORA.NetworkConnectionManagerLib {
	public class ComponentEndpointChangedEventArgs : EventArgs {
		public NetworkComponentType Component {
			get;
			set;
		}
	}
}
