// Stand-in for PRIRORA.NetworkServiceManagerLib, the maker's WCF service manager: a small working
// replacement built on System.ServiceModel's ServiceHost and OperationContext.

#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;

using PRIRORA.NetworkDatabaseLib;
using PRIRORA.NetworkUtils;
using PRIRORA.UtilsLib;

#endregion // Using Directives

namespace PRIRORA.NetworkServiceManagerLib {

	/// <summary>
	/// Hosts a service with one endpoint for each preferred scheme and registers the endpoints in
	/// the NetworkDatabase under this machine's address, this process's ComponentType and the
	/// contract's full name.
	/// </summary>
	public class PerSessionManagedService {

		// ****************************
		// Public Operations
		// ****************************

		public PerSessionManagedService(Type serviceType, Type contractType, IEnumerable<string> preferredSchemes) {
			m_serviceType = serviceType;
			m_contractType = contractType;
			m_preferredSchemes = preferredSchemes.ToList();
		}

		public void OpenService() {
			var componentType = NetworkDatabase.Instance.ComponentType;
			var contractName = m_contractType.ToString();

			// This machine's address is the main IP address, or loopback where that is not a
			// legal adapter address, as the endpoint lookups do.
			var machineIpAddress = Singleton<HostNetworkInfo>.Instance.GetMainIpAddress();
			if (!IpAddressUtils.IsLegalAdapterIpv4Address(machineIpAddress)) {
				machineIpAddress = IPAddress.Loopback.ToString();
			}

			var host = new ServiceHost(m_serviceType);
			var endpoints = new List<Uri>();
			foreach (var scheme in m_preferredSchemes) {
				Uri uri;
				Binding binding;
				if (scheme == Uri.UriSchemeNetPipe) {
					uri = new Uri($"net.pipe://localhost/{componentType}/{contractName}");
					binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
				} else {
					uri = new Uri($"net.tcp://{machineIpAddress}:{FindFreePort(machineIpAddress)}/{componentType}/{contractName}");
					binding = new NetTcpBinding(SecurityMode.None);
				}
				host.AddServiceEndpoint(m_contractType, binding, uri);
				endpoints.Add(uri);
			}
			host.Open();

			foreach (var uri in endpoints) {
				NetworkDatabase.Instance.RegisterEndpoint(machineIpAddress, componentType, contractName, uri);
			}
		}

		// ****************************
		// Private Operations
		// ****************************

		private static int FindFreePort(string ipAddress) {
			var listener = new TcpListener(IPAddress.Parse(ipAddress), 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		// ****************************
		// Private Data
		// ****************************
		private readonly Type m_serviceType;
		private readonly Type m_contractType;
		private readonly List<string> m_preferredSchemes;
	}

	/// <summary>
	/// Keeps the operation context of each subscriber, so that it can be called back later. A
	/// context is dropped when its channel closes or faults.
	/// </summary>
	public class OperationContextManager<TKey, TCallback> {

		// ****************************
		// Public Operations
		// ****************************

		/// <summary>
		/// Keeps OperationContext.Current under key; a later one for the same key replaces it.
		/// </summary>
		public void StoreCurrentOperationContext(TKey key) {
			var context = OperationContext.Current;
			lock (m_contexts) {
				m_contexts[key] = context;
			}

			EventHandler drop = (sender, args) => {
				lock (m_contexts) {
					if (m_contexts.TryGetValue(key, out var stored) && stored == context) {
						m_contexts.Remove(key);
					}
				}
			};
			context.Channel.Closed += drop;
			context.Channel.Faulted += drop;
		}

		/// <summary>
		/// A snapshot of the stored pairs.
		/// </summary>
		public List<KeyValuePair<TKey, OperationContext>> GetOperationContexts() {
			lock (m_contexts) {
				return m_contexts.ToList();
			}
		}

		// ****************************
		// Private Data
		// ****************************
		private readonly Dictionary<TKey, OperationContext> m_contexts = new Dictionary<TKey, OperationContext>();
	}
}
