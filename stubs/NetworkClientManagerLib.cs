// Stand-in for PRIRORA.NetworkClientManagerLib, the maker's WCF client manager: a small working
// replacement built on System.ServiceModel's DuplexChannelFactory.

#region Using Directives

using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

using PRIRORA.NetworkTypes.NetworkConnectionServiceTypes;
using PRIRORA.Severity;

#endregion // Using Directives

namespace PRIRORA.NetworkClientManagerLib {

	/// <summary>
	/// A duplex client of a managed service that connects at once and keeps the connection watched
	/// by a heartbeat. It never throws: a failed connection leaves ConnectedOk false. Every call on
	/// Client is made under ClientLock. HasFaultedOrClosed is raised once, on a pool thread and so
	/// outside ClientLock, when the channel faults, closes or is aborted; ConnectedOk is false from
	/// then on.
	/// </summary>
	public class DuplexManagedClient<TService, TCallback> where TService : class, IKeepAlive {

		// ****************************
		// Public Operations
		// ****************************

		public DuplexManagedClient(TCallback callback, Uri uri) {
			Host = uri.Host;
			try {
				Binding binding = uri.Scheme == Uri.UriSchemeNetPipe
					? (Binding)new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
					: new NetTcpBinding(SecurityMode.None);
				m_factory = new DuplexChannelFactory<TService>(new InstanceContext(callback), binding, new EndpointAddress(uri));
				Client = m_factory.CreateChannel();
				var channel = (ICommunicationObject)Client;
				channel.Faulted += (sender, args) => OnFaultedOrClosed();
				channel.Closed += (sender, args) => OnFaultedOrClosed();
				lock (ClientLock) {
					Client.KeepAlive();
				}
				ConnectedOk = true;
				m_keepAliveTimer = new Timer(KeepAliveTimerCallback, null, KeepAliveIntervalMs, KeepAliveIntervalMs);
			} catch (Exception e) {
				s_trace.TraceEvent(TraceEventType.Warning, 0, $"DuplexManagedClient: Failed to connect to {uri}: {e.Message}");
				Abort();
			}
		}

		public event EventHandler HasFaultedOrClosed;

		public TService Client {
			get;
		}

		public object ClientLock {
			get;
		} = new object();

		public bool ConnectedOk {
			get;
			private set;
		}

		public string Host {
			get;
		}

		public void Close() {
			try {
				((ICommunicationObject)Client)?.Close(TimeSpan.FromMilliseconds(KeepAliveTimeoutMs));
				m_factory?.Close(TimeSpan.FromMilliseconds(KeepAliveTimeoutMs));
			} catch (Exception) {
				Abort();
			}
			OnFaultedOrClosed();
		}

		// ****************************
		// Private Operations
		// ****************************

		private void Abort() {
			((ICommunicationObject)Client)?.Abort();
			m_factory?.Abort();
			OnFaultedOrClosed();
		}

		/// <summary>
		/// A failed heartbeat aborts the channel: a channel can stay open when its server is gone.
		/// </summary>
		private void KeepAliveTimerCallback(object state) {
			try {
				lock (ClientLock) {
					var channel = (IContextChannel)Client;
					var timeout = channel.OperationTimeout;
					channel.OperationTimeout = TimeSpan.FromMilliseconds(KeepAliveTimeoutMs);
					try {
						Client.KeepAlive();
					} finally {
						channel.OperationTimeout = timeout;
					}
				}
			} catch (Exception e) {
				s_trace.TraceEvent(TraceEventType.Warning, 0, $"KeepAliveTimerCallback: Heartbeat to {Host} failed: {e.Message}");
				Abort();
			}
		}

		private void OnFaultedOrClosed() {
			ConnectedOk = false;
			if (Interlocked.Exchange(ref m_faultedOrClosed, 1) == 0) {
				m_keepAliveTimer?.Dispose();
				ThreadPool.QueueUserWorkItem(state => HasFaultedOrClosed?.Invoke(this, EventArgs.Empty));
			}
		}

		// ****************************
		// Private Data
		// ****************************
		private const int KeepAliveIntervalMs = 3000;
		private const int KeepAliveTimeoutMs = 2000;

		private static readonly SeverityTraceSource s_trace = new SeverityTraceSource("DuplexManagedClient");

		private readonly DuplexChannelFactory<TService> m_factory;
		private readonly Timer m_keepAliveTimer;
		private int m_faultedOrClosed;
	}
}
