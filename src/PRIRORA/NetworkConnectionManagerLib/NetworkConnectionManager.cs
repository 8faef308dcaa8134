/*
 * Resolves the address of a service on another network component and tracks this process's surface
 * ID, telling subscribed peers when either changes. A lookup tries several sources in a fixed
 * order and stops at the first one that applies: a configured master component asked over a duplex
 * ConnectionService client, then a machine IP set for the component, then a named pipe or TCP
 * entry on the local main IP, then the network group data. The duplex clients are made in the
 * background by a two-second one-shot timer, for components that lookups have asked for. The
 * surface ID comes either from local connectivity mode and connection index or from a surface-ID
 * master, and master answers are cached until that master sends a change notification. Peers that
 * subscribed have their callback context stored, and they receive endpoint-change and
 * surface-ID-change callbacks on thread-pool tasks. Console commands under Network/CONnections
 * print the same state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using PRIRORA.NetworkAuthentication;
using PRIRORA.NetworkClientManagerLib;
using PRIRORA.NetworkDatabaseLib;
using PRIRORA.NetworkServiceManagerLib;
using PRIRORA.NetworkTypes;
using PRIRORA.NetworkUtils;
using PRIRORA.Severity;
using PRIRORA.UtilsLib;
using PRIRORA.CmdInterp;

namespace PRIRORA.NetworkConnectionManagerLib
{
    /// <summary>
    /// Each dictionary is locked on its own instance before it is read or written, and the
    /// m_clients lock also guards m_connectionServiceClientComponents. The surface-ID fields are
    /// guarded by three separate lock objects, one for each concern.
    /// </summary>
    public class NetworkConnectionManager
    {
        /// <summary>
        /// Records where a network-group resolve entry came from; it is shown only in the
        /// NetworkGroupCmd output.
        /// </summary>
        private enum ResolveInfoSource
        {
            /// <summary>
            /// Entry added at run time through SetResolveComponentUsingNetworkGroup.
            /// </summary>
            Default,
            /// <summary>
            /// Entry read from the network group manager's resolve data in the constructor.
            /// </summary>
            Loaded
        }

        /// <summary>
        /// Immutable holder for the machine ranks and the optional network index that are passed to
        /// FindGroupedEndpoint when a component is resolved through the network group. A null index
        /// is printed as "Any" by NetworkGroupCmd.
        /// </summary>
        private class ResolveInfo
        {
            public ResolveInfo(
                HashSet<MachineRank> machineRanks,
                int? networkIndex,
                ResolveInfoSource resolveInfoSource)
            {
                MachineRanks = machineRanks;
                NetworkIndex = networkIndex;
                ResolveInfoSource = resolveInfoSource;
            }

            public HashSet<MachineRank> MachineRanks { get; }
            public int? NetworkIndex { get; }
            public ResolveInfoSource ResolveInfoSource { get; }
        }


        /// <summary>
        /// Sentinel stored in m_machines that means "do not connect to this component".
        /// GetEndpointForComponentAndService returns null when it sees this value, and the value is
        /// never passed to CloseConnection because it is not a real address.
        /// </summary>
        private const string NoMachineIpAddress = "Blank IP Address";
        /// <summary>
        /// Delay before each run of the client regeneration timer. The timer is one-shot and is
        /// re-armed only at the end of a run, so two runs never overlap.
        /// </summary>
        private const int ConnectionServiceClientWatchIntervalMs = 2000;

        /// <summary>
        /// Component to machine IP address, or to the NoMachineIpAddress sentinel. When an entry is
        /// present it takes priority over local and network-group lookup.
        /// </summary>
        private readonly Dictionary<NetworkComponentType, string> m_machines;
        /// <summary>
        /// Component to the master component that is asked for that component's endpoints. A master
        /// entry is checked before m_machines.
        /// </summary>
        private readonly Dictionary<NetworkComponentType, NetworkComponentType?> m_masters;
        /// <summary>
        /// Component to the full service type names that skip both master and machine when they are
        /// resolved, so they fall through to local and network-group lookup.
        /// </summary>
        private readonly Dictionary<NetworkComponentType, HashSet<string>> m_servicesWhichIgnoreMasterOrMachine;
        /// <summary>
        /// Components that may be resolved through the network group, used only after local pipe
        /// and TCP lookups have failed.
        /// </summary>
        private readonly Dictionary<NetworkComponentType, ResolveInfo> m_componentsWeResolveUsingNetworkGroup;
        /// <summary>
        /// Holds only clients that connected and subscribed. Entries are added by
        /// RegenerateConnectionServiceClients and removed by ClientOnHasFaultedOrClosed.
        /// </summary>
        private readonly Dictionary<NetworkComponentType, DuplexManagedClient<IConnectionService, IConnectionServiceCallback>> m_clients;
        /// <summary>
        /// Callback contexts of peers that called StoreSubsciber, keyed by the peer's component
        /// type. Both kinds of change notification are sent to these contexts.
        /// </summary>
        private readonly OperationContextManager<NetworkComponentType, IConnectionServiceCallback> m_contextManager;
        /// <summary>
        /// Local connectivity mode. Together with m_connectionIndexForSurfaceId it builds the
        /// surface ID when no surface-ID master is set.
        /// </summary>
        private ConnectivityMode m_connectivityModeForSurfaceId;
        /// <summary>
        /// Local connection index. While it is null there is no local surface ID; it is set by
        /// ClearSurfaceId, SetConnectionIndex and successful TCP authentication.
        /// </summary>
        private int? m_connectionIndexForSurfaceId;
        /// <summary>
        /// When set, GetSurfaceId asks this component instead of using the local mode and index.
        /// </summary>
        private NetworkComponentType? m_surfaceIdMaster;
        /// <summary>
        /// Cached master answer. A cached null is a valid answer whenever
        /// m_surfaceIdFromSurfaceIdMasterValid is true.
        /// </summary>
        private SurfaceId? m_surfaceIdFromSurfaceIdMaster;
        private bool m_surfaceIdFromSurfaceIdMasterValid;
        /// <summary>
        /// Increased on every master change notification, so that a master answer fetched before
        /// the notification is not stored in the cache.
        /// </summary>
        private int m_surfaceIdFromSurfaceIdMasterGeneration;
        private readonly object m_surfaceIdMasterCacheLock;

        /// <summary>
        /// Tail of the chain of notification tasks. New notifications are continued from it, so
        /// they are handled one at a time and in arrival order.
        /// </summary>
        private Task m_surfaceIdNotificationTask;

        /// <summary>
        /// True while an internal five-second poll registered by GetSurfaceId is pending, so that
        /// repeated null results start only one poll.
        /// </summary>
        private bool m_registeredCallback;
        private readonly object m_registeredSurfaceIdCallbackLock;

        private readonly object m_informSubscribersOfSurfaceIdChangeLock;
        /// <summary>
        /// True while a subscriber surface-ID notification is scheduled, so that further requests
        /// within the two-second delay merge into that one.
        /// </summary>
        private bool m_informSubscribersOfSurfaceIdChangePending;

        private readonly Timer m_connectionServiceClientsCheckTimer;
        /// <summary>
        /// Every component a ConnectionService client was ever asked for. The regeneration timer
        /// keeps trying to create a client for each of them that has none.
        /// </summary>
        private readonly HashSet<NetworkComponentType> m_connectionServiceClientComponents;

        /// <summary>
        /// Number of consecutive lookups that found the main IP address invalid; it drives the
        /// exponential throttling of the warning.
        /// </summary>
        private int m_mainIpAddressIsInvalid;

        /// <summary>
        /// Loaded resolve data is inserted before anything else can register, and
        /// SetResolveComponentUsingNetworkGroup only adds missing keys, so loaded entries win over
        /// later defaults. The regeneration timer is created last and first fires after 2000 ms.
        /// </summary>
        public NetworkConnectionManager()
        {
            m_machines = new Dictionary<NetworkComponentType, string>();
            m_masters = new Dictionary<NetworkComponentType, NetworkComponentType?>();
            m_servicesWhichIgnoreMasterOrMachine = new Dictionary<NetworkComponentType, HashSet<string>>();
            m_componentsWeResolveUsingNetworkGroup = new Dictionary<NetworkComponentType, ResolveInfo>();

            m_clients = new Dictionary<NetworkComponentType, DuplexManagedClient<IConnectionService, IConnectionServiceCallback>>();
            m_contextManager = new OperationContextManager<NetworkComponentType, IConnectionServiceCallback>();

            m_connectivityModeForSurfaceId = SurfaceId.DefaultInternalId.ConnectivityMode;
            m_connectionIndexForSurfaceId = SurfaceId.DefaultInternalId.ConnectionIndex;

            m_surfaceIdMasterCacheLock = new object();

            m_informSubscribersOfSurfaceIdChangeLock = new object();

            m_registeredSurfaceIdCallbackLock = new object();

            m_connectionServiceClientComponents = new HashSet<NetworkComponentType>();

            AddTerminalCommands();

            // Disconnect requests from the authentication client turn every component on the named
            // IP into a "no machine" component (see OnDisconnect).
            NetworkAuthenticationClient.Instance.PleaseDisconnect += OnDisconnect;

            var resolveData = PRIRORA.NetworkDatabaseLib.NetworkGroupManager.Instance.GetResolveData();
            if (resolveData != null)
            {
                // Dictionary.Add throws if the loaded data holds the same component type twice,
                // and that exception would escape the constructor.
                foreach (var data in resolveData)
                {
                    m_componentsWeResolveUsingNetworkGroup.Add(data.NetworkComponentType, new ResolveInfo(data.MachineRanks, data.NetworkIndex, ResolveInfoSource.Loaded));
                }
            }

            // One-shot timer with period Timeout.Infinite; RegenerateConnectionServiceClients
            // re-arms it in its finally block.
            m_connectionServiceClientsCheckTimer = new Timer(RegenerateConnectionServiceClients, null,
                ConnectionServiceClientWatchIntervalMs, Timeout.Infinite);
        }

        /// <summary>
        /// Lazy&lt;T&gt; built with its default constructor uses thread-safe initialization, so
        /// Instance runs the constructor only once even when it is called from several threads.
        /// </summary>
        private static readonly Lazy<NetworkConnectionManager> s_lazy = new Lazy<NetworkConnectionManager>();

        // ReSharper disable once InconsistentNaming
        private static readonly SeverityTraceSource s_trace = new SeverityTraceSource("NetworkConnectionManager", System.Diagnostics.SourceLevels.Warning);

        public event EventHandler<DisconnectFromComponentEventArgs> DisconnectFromComponent;
        public event EventHandler<ComponentEndpointChangedEventArgs> ComponentEndpointChanged;
        public event EventHandler SurfaceIdChanged;

        private void RaiseSurfaceIdChanged()
        {
            SurfaceIdChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// First use builds the manager, which registers console commands, subscribes to disconnect
        /// events and starts the regeneration timer.
        /// </summary>
        public static NetworkConnectionManager Instance => s_lazy.Value;

        /// <summary>
        /// Hosts the ConnectionService for this process on a named pipe, and also over TCP when
        /// provideTcpEndpoint is true. Peers use it to subscribe and to ask for endpoints and
        /// surface IDs.
        /// </summary>
        public void StartConnectionService(bool provideTcpEndpoint = false)
        {
            var preferredSchemes = new List<string>(new[] { Uri.UriSchemeNetPipe });
            if (provideTcpEndpoint)
            {
                preferredSchemes.Add(Uri.UriSchemeNetTcp);
            }

            var service = new PerSessionManagedService(typeof(ConnectionService), typeof(IConnectionService), preferredSchemes);
            service.OpenService();
        }

        /// <summary>
        /// The first registration for a component wins. A later call, or a call for a component
        /// already loaded from network group data, is silently ignored and its ranks are dropped.
        /// </summary>
        public void SetResolveComponentUsingNetworkGroup(NetworkComponentType componentType, params MachineRank[] machineRanks)
        {
            lock (m_componentsWeResolveUsingNetworkGroup)
            {
                if (!m_componentsWeResolveUsingNetworkGroup.ContainsKey(componentType))
                {
                    m_componentsWeResolveUsingNetworkGroup.Add(componentType, new ResolveInfo(new HashSet<MachineRank>(machineRanks), null, ResolveInfoSource.Default));
                }
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the component already has a master, so each
        /// component can be given a master only once.
        /// </summary>
        public void SetEndpointMaster(NetworkComponentType componentType, NetworkComponentType master)
        {
            lock (m_masters)
            {
                m_masters.Add(componentType, master);
            }
        }

        /// <summary>
        /// Adds serviceType to the component's ignore set, creating the set on first use; adding
        /// the same name twice has no effect because the set is a HashSet.
        /// </summary>
        public void SetServiceToIgnoreEndpointMasterOrMachine(NetworkComponentType componentType, string serviceType)
        {
            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Verbose,
                0,
                "SetServiceToIgnoreEndpointMasterOrMachine: Set for component {0} service \"{1}\"", componentType, serviceType);

            lock (m_servicesWhichIgnoreMasterOrMachine)
            {
                if (m_servicesWhichIgnoreMasterOrMachine.TryGetValue(componentType, out var set))
                {
                    set.Add(serviceType);
                }
                else
                {
                    m_servicesWhichIgnoreMasterOrMachine.Add(componentType, new HashSet<string>{serviceType});
                }
            }
        }

        public void SetMachineIpAddressForComponentType(NetworkComponentType componentType, string machineIpAddress)
        {
            string oldIp = null;
            lock (m_machines)
            {
                if (m_machines.ContainsKey(componentType))
                {
                    oldIp = m_machines[componentType];
                    m_machines.Remove(componentType);
                }

                if (machineIpAddress != null)
                {
                    m_machines.Add(componentType, machineIpAddress);
                }
            }

            RaiseComponentEndpointChanged(componentType);

            InformSubscribersOfComponentEndpointChange(componentType);

            if (oldIp != null && oldIp != NoMachineIpAddress)
            {
                NetworkAuthenticationClient.Instance.CloseConnection(oldIp, componentType.ToString());
            }
        }

        /// <summary>
        /// Runs on the thread pool, so a slow or dead subscriber cannot block the caller. The
        /// callback names this process's own component type as the caller, and failures are only
        /// logged.
        /// </summary>
        private void InformSubscriberOfComponentEndpointChangeAsync(OperationContext subscriber, NetworkComponentType subscriberComponentType, NetworkComponentType componentType)
        {
            Task.Run(() =>
                 {
                     try
                     {
                         ThreadManager.AddAndSetDebugName("InformSubscriberOfComponentEndpointChangeAsync");

                         var connection = subscriber.GetCallbackChannel<IConnectionServiceCallback>();
                         // Subscribers only act on this when the caller is their configured master
                         // for componentType; see EndpointForComponentChangedNotification.
                         connection.EndpointForComponentChanged(NetworkDatabase.Instance.ComponentType.ToString(), componentType.ToString());
                     }
                     catch (Exception e)
                     {
                         s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                             0,
                             "InformSubscribersOfComponentEndpointChange: Call back to subscriber {0} failed with {1}",
                             subscriberComponentType, e);
                     }
                     finally
                     {
                         ThreadManager.ClearDebugName();
                     }
                 }
            );
        }

        /// <summary>
        /// Sends one task per stored context; the key is the subscriber's component type and is
        /// used only in log messages.
        /// </summary>
        private void InformSubscribersOfComponentEndpointChange(NetworkComponentType componentType)
        {
            foreach (var operationContext in m_contextManager.GetOperationContexts())
            {
                InformSubscriberOfComponentEndpointChangeAsync(operationContext.Value, operationContext.Key, componentType);
            }
        }

        /// <summary>
        /// Same sequence as SetMachineIpAddressForComponentType with a null address: the entry is
        /// removed, both notifications go out, and a real old address is closed.
        /// </summary>
        public void ClearMachineIpAddressForComponentType(NetworkComponentType componentType)
        {
            string oldIp = null;
            lock (m_machines)
            {
                if (m_machines.ContainsKey(componentType))
                {
                    oldIp = m_machines[componentType];
                    m_machines.Remove(componentType);
                }
            }

            RaiseComponentEndpointChanged(componentType);

            InformSubscribersOfComponentEndpointChange(componentType);

            if (oldIp != null && oldIp != NoMachineIpAddress)
            {
                NetworkAuthenticationClient.Instance.CloseConnection(oldIp, componentType.ToString());
            }
        }

        /// <summary>
        /// Pins the component to the sentinel, so later lookups return null instead of falling back
        /// to local or network-group lookup. Any real previous address is closed.
        /// </summary>
        public void SetNoMachineMachineForComponentType(NetworkComponentType componentType)
        {
            string oldIp = null;
            lock (m_machines)
            {
                if (m_machines.ContainsKey(componentType))
                {
                    oldIp = m_machines[componentType];
                    m_machines.Remove(componentType);
                }

                m_machines.Add(componentType, NoMachineIpAddress);
            }

            RaiseComponentEndpointChanged(componentType);

            InformSubscribersOfComponentEndpointChange(componentType);

            if (oldIp != null && oldIp != NoMachineIpAddress)
            {
                NetworkAuthenticationClient.Instance.CloseConnection(oldIp, componentType.ToString());
            }
        }

        /// <summary>
        /// Never creates a client. It records the component so the regeneration timer will build
        /// one, and it returns the existing client only if it reports ConnectedOk. As a result the
        /// first request for a component returns null, and a client can appear up to about two
        /// seconds later. A client that is not connected is closed here but stays in m_clients
        /// until ClientOnHasFaultedOrClosed removes it.
        /// </summary>
        private DuplexManagedClient<IConnectionService, IConnectionServiceCallback> GetCommunicationClientForComponent(NetworkComponentType componentType)
        {
            lock (m_clients)
            {
                m_connectionServiceClientComponents.Add(componentType);
                if (m_clients.TryGetValue(componentType, out var client))
                {
                    if (client.ConnectedOk)
                    {
                        return client;
                    }

                    try
                    {
                        client.Close();
                    }
                    catch (Exception e)
                    {
                        s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                            0,
                            "GetCommunicationClientForComponent: Exception closing faulty client found in clients: {0}", e);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Runs on the timer thread. It holds the m_clients lock for the whole pass, which includes
        /// the connect and subscribe calls, so GetCommunicationClientForComponent waits until the
        /// pass ends. Resolving the ConnectionService endpoint can reach
        /// ContactMasterAndGetEndpoint and take the same lock again on this thread, which Monitor
        /// allows.
        /// </summary>
        private void RegenerateConnectionServiceClients(object state)
        {
            try
            {
                ThreadManager.AddAndSetDebugName("RegenerateConnectionServiceClients");

                lock (m_clients)
                {
                    // ToList takes a snapshot of the set, so the set can change during the pass
                    // without breaking the loop.
                    foreach (var componentType in m_connectionServiceClientComponents.ToList())
                    {
                        if (!m_clients.ContainsKey(componentType))
                        {
                            var client = GenerateSubscribedClient(componentType);
                            if (client != null)
                            {
                                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                                    0,
                                    $"RegenerateConnectionServiceClients made client for {componentType}");

                                // The fault handler is attached before the client is stored, and
                                // it removes the client again when the client faults or closes.
                                client.HasFaultedOrClosed += ClientOnHasFaultedOrClosed;
                                m_clients.Add(componentType, client);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                    0,
                    "RegenerateConnectionServiceClients: Exception: {0}", e);
            }
            finally
            {
                // Re-arming in finally keeps the watch going after exceptions; the next pass
                // starts 2000 ms after this one ends.
                m_connectionServiceClientsCheckTimer.Change(ConnectionServiceClientWatchIntervalMs, Timeout.Infinite);
                ThreadManager.ClearDebugName();
            }
        }

        /// <summary>
        /// Unsubscribes first so the handler runs once per client. It then removes every dictionary
        /// entry that holds this client, and the next timer pass recreates clients for those
        /// components.
        /// </summary>
        private void ClientOnHasFaultedOrClosed(object sender, EventArgs eventArgs)
        {
            if (sender is DuplexManagedClient<IConnectionService, IConnectionServiceCallback> managedClient)
            {
                managedClient.HasFaultedOrClosed -= ClientOnHasFaultedOrClosed;

                lock (m_clients)
                {
                    bool found = false;
                    // Iterates over a copied key list because entries are removed inside the loop.
                    foreach (var componentType in m_clients.Keys.ToList())
                    {
                        if (m_clients[componentType].Equals(managedClient))
                        {
                            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                                0,
                                $"ClientOnHasFaultedOrClosed: Removing client for {componentType}");

                            m_clients.Remove(componentType);
                            found = true;
                        }
                    }

                    if (!found)
                    {
                        s_trace.TraceEvent(System.Diagnostics.TraceEventType.Warning,
                            0,
                            "ClientOnHasFaultedOrClosed: Failed to find dictionary entry for " + managedClient.Host);
                    }
                }
            }
            else
            {
                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                    0,
                    "ClientOnHasFaultedOrClosed: bad client type");
            }
        }

        /// <summary>
        /// Resolves the peer's ConnectionService address without authentication, through the same
        /// chain as any other service. The client subscribes with this process's component type so
        /// that the peer stores a callback context for us. Returns null, after closing the client,
        /// if it failed to connect.
        /// </summary>
        private DuplexManagedClient<IConnectionService, IConnectionServiceCallback> GenerateSubscribedClient(NetworkComponentType componentType)
        {
            var connectionServiceUri = GetEndpointForComponentAndService(componentType, typeof(IConnectionService).ToString());
            if (connectionServiceUri != null)
            {
                var connectionServiceClient = new DuplexManagedClient<IConnectionService, IConnectionServiceCallback>(new ConnectionServiceCallback(), connectionServiceUri);
                if (connectionServiceClient.ConnectedOk)
                {
                    lock (connectionServiceClient.ClientLock)
                    {
                        // Calls on the proxy are made under ClientLock, the same lock every other
                        // use of this client takes.
                        connectionServiceClient.Client.Subscribe(NetworkDatabase.Instance.ComponentType.ToString());
                    }
                    return connectionServiceClient;
                }

                connectionServiceClient.Close();
            }

            return null;
        }

        /// <summary>
        /// Asks the master's ConnectionService to resolve the endpoint on our behalf, and passes
        /// the authenticate flag on so that the master does the authenticating. Returns null when
        /// there is no connected client, when the master returns null, or when any call or URI
        /// parse fails; failures are logged, not thrown.
        /// </summary>
        private Uri ContactMasterAndGetEndpoint(NetworkComponentType masterComponentType, NetworkComponentType componentType, string serviceType, bool authenticate)
        {
            try
            {
                var client = GetCommunicationClientForComponent(masterComponentType);
                if (client != null)
                {
                    if (client.ConnectedOk)
                    {
                        try
                        {
                            lock (client.ClientLock)
                            {
                                var endPoint = client.Client.GetEndpointForComponentAndService(NetworkDatabase.Instance.ComponentType.ToString(),
                                    componentType.ToString(), serviceType, authenticate);
                                // A string that is not a valid URI throws UriFormatException
                                // inside the try block, so it is logged and null is returned.
                                return endPoint != null ? new Uri(endPoint) : null;
                            }
                        }
                        catch (Exception e)
                        {
                            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                                0,
                                $"ContactMasterAndGetEndpoint [{masterComponentType}, {componentType}, {serviceType}, {authenticate}]: Exception getting endpoint: {e}");
                        }
                    }
                    else
                    {
                        s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                            0,
                            $"ContactMasterAndGetEndpoint [{masterComponentType}, {componentType}, {serviceType}, {authenticate}]: Failed to connect!");
                    }
                }
            }
            catch (Exception e)
            {
                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                    0,
                    $"ContactMasterAndGetEndpoint [{masterComponentType}, {componentType}, {serviceType}, {authenticate}]: Exception: {e}");
            }

            return null;
        }

        /// <summary>
        /// Must be called inside a ConnectionService operation, because it captures the current WCF
        /// OperationContext, which is later used for callbacks to the caller.
        /// </summary>
        public void StoreSubsciber(NetworkComponentType callingComponentType)
        {
            m_contextManager.StoreCurrentOperationContext(callingComponentType);
        }

        /// <summary>
        /// Resolves with authentication through the same chain as the other overloads.
        /// </summary>
        public Uri GetAuthenticatedEndpointForComponentAndService(NetworkComponentType callingComponentType, NetworkComponentType componentType,
            string serviceType, string schemeToMatch = null)
        {
            // The discarded out value is the diagnostic text that only EndpointCmd displays.
            return GetEndpointForComponentAndService(componentType, serviceType, true, schemeToMatch, out _);
        }

        public Uri GetAuthenticatedEndpointForComponentAndService(NetworkComponentType componentType, string serviceType, string schemeToMatch = null)
        {
            return GetEndpointForComponentAndService(componentType, serviceType, true, schemeToMatch, out _);
        }

        /// <summary>
        /// Unauthenticated lookup, so TCP endpoints are returned without an AuthenticateEndpoint
        /// step.
        /// </summary>
        public Uri GetEndpointForComponentAndService(NetworkComponentType componentType, string serviceType, string schemeToMatch = null)
        {
            return GetEndpointForComponentAndService(componentType, serviceType, false, schemeToMatch, out _);
        }

        /// <summary>
        /// Polls once a second until the service resolves or the time runs out. With timeoutMs 3000
        /// there are lookups at about 0, 1, 2 and 3 seconds, and the loop stops once 3000 ms have
        /// passed. A zero or negative timeout gives one lookup. Subtracting the two TickCount
        /// values keeps the elapsed time correct when the counter wraps.
        /// </summary>
        public bool WaitForComponentAndService(NetworkComponentType componentType, string serviceType, int timeoutMs)
        {
            var start = Environment.TickCount;
            var uri = GetEndpointForComponentAndService(componentType, serviceType);
            while (uri == null && (Environment.TickCount - start < timeoutMs))
            {
                Thread.Sleep(1000);
                uri = GetEndpointForComponentAndService(componentType, serviceType);
            }

            return uri != null;
        }


        /// <summary>
        /// Named pipe URIs pass unchanged because they are local. TCP URIs must have an IP literal
        /// as host, and they are returned only after AuthenticateWithComponent succeeds. Any other
        /// scheme, a null URI or a failed authentication gives null.
        /// </summary>
        private Uri AuthenticateEndpoint(NetworkComponentType componentType, Uri uri)
        {
            if (uri != null)
            {
                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                    0,
                    "AuthenticateEndpoint: Authenticate endpoint {0}", uri);

                if (uri.Scheme == Uri.UriSchemeNetPipe)
                {
                    return uri;
                }
                if (uri.Scheme == Uri.UriSchemeNetTcp)
                {
                    if (!System.Net.IPAddress.TryParse(uri.Host, out var ipAddress))
                    {
                        s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                            0,
                            "GetAuthenticatedEndpointForComponentAndService: URI's host was not a well formed IP address {0}", uri.Host);
                        return null;
                    }

                    if (NetworkAuthenticationClient.Instance.AuthenticateWithComponent(ipAddress.ToString(), componentType, out int? connectionIndex))
                    {
                        s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                            0,
                            "Got connection index from authentication {0}", connectionIndex);
                        // A connection index from authentication becomes the local surface-ID
                        // index, which raises SurfaceIdChanged and schedules the subscriber
                        // notification.
                        if (connectionIndex.HasValue)
                        {
                            SetConnectionIndex(connectionIndex);
                        }
                        return uri;
                    }
                    return null;
                }

                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                    0,
                    "GetAuthenticatedEndpointForComponentAndService: Unexpected URI scheme {0}", uri.Scheme);
            }
            return null;
        }

        /// <summary>
        /// Matches components whose stored address equals the IP given by the authentication
        /// client, and pins each of them to the sentinel.
        /// </summary>
        private void OnDisconnect(object sender, DisconnectEventArgs args)
        {
            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Warning,
                0,
                "OnDisconnect: Asked to disconnect from {0}", args.IpAddress);

            // Matches are collected first, because the dictionary cannot be changed while it is
            // being enumerated.
            var componentTypesOnDeadMachine = new HashSet<NetworkComponentType>();
            lock (m_machines)
            {
                foreach (var machine in m_machines)
                {
                    if (machine.Value == args.IpAddress)
                    {
                        componentTypesOnDeadMachine.Add(machine.Key);
                    }
                }
            }

            foreach (var componentType in componentTypesOnDeadMachine)
            {
                lock (m_machines)
                {
                    // The entry is removed before SetNoMachineMachineForComponentType runs, so
                    // that method finds no old address and does not call CloseConnection for the
                    // disconnected IP.
                    m_machines.Remove(componentType);
                }
                SetNoMachineMachineForComponentType(componentType);
            }
        }

        /// <summary>
        /// Core resolver, in this order: master, set machine, local named pipe, local TCP, network
        /// group. A master or a set machine decides the result, including null, with no fallback;
        /// the local and group steps fall through to the next step. resolveDiagString records how
        /// far the lookup got, for EndpointCmd.
        /// </summary>
        private Uri GetEndpointForComponentAndService(NetworkComponentType componentType, string serviceType, bool authenticate, string schemeToMatch, out string resolveDiagString)
        {
            resolveDiagString = "Not resolved";

            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Verbose,
                0,
                "GetEndpointForComponentAndService: (Component {0} Service {1}) Authenticate {2}", componentType, serviceType, authenticate);

            HashSet<string> servicesWhichIgnoreMasterOrMachine;
            lock (m_servicesWhichIgnoreMasterOrMachine)
            {
                // The HashSet is read outside the lock; the lock covers only the dictionary
                // lookup.
                m_servicesWhichIgnoreMasterOrMachine.TryGetValue(componentType, out servicesWhichIgnoreMasterOrMachine);
            }
            var ignoreMasterAndMachine = servicesWhichIgnoreMasterOrMachine != null && servicesWhichIgnoreMasterOrMachine.Contains(serviceType);
            if (ignoreMasterAndMachine)
            {
                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Verbose,
                    0,
                    "GetEndpointForComponentAndService: Service {0} on Component {1} will ignore any set master and machine while resolving endpoint.", serviceType, componentType);
            }

            if (!ignoreMasterAndMachine)
            {
                NetworkComponentType? master;
                lock (m_masters)
                {
                    m_masters.TryGetValue(componentType, out master);
                }

                // Whatever the master answers, including null on failure, is the final result;
                // local lookup is not tried.
                if (master != null)
                {
                    var result = ContactMasterAndGetEndpoint(master.Value,
                        componentType, serviceType, authenticate);
                    s_trace.TraceEvent(System.Diagnostics.TraceEventType.Verbose,
                        0,
                        "GetEndpointForComponentAndService: (Component {0} Service {1}) Contacted master {2} and got endpoint {3}.",
                        componentType, serviceType, master.Value, result);
                    resolveDiagString = $"Asked master ({master.Value})";
                    return result;
                }
            }

            string ip = null;
            if (!ignoreMasterAndMachine)
            {
                lock (m_machines)
                {
                    m_machines.TryGetValue(componentType, out ip);
                }
            }

            // A set machine ends the resolution. The sentinel gives null; otherwise the database
            // is searched only on that IP.
            if (ip != null)
            {
                if (ip == NoMachineIpAddress)
                {
                    s_trace.TraceEvent(System.Diagnostics.TraceEventType.Verbose,
                        0,
                        "GetEndpointForComponentAndService: (Component {0} Service {1}) Set to not connect.",
                        componentType, serviceType);
                    resolveDiagString = $"IP set to NoMachineIpAddress (based on machine being set)";
                    return null;
                }

                resolveDiagString = $"Looked in database (based on machine being set)";
                // Only a TCP endpoint is looked up on the set machine; named pipes are not
                // considered because the machine is named by IP.
                var uri = NetworkDatabase.Instance.FindEndpoint(serviceType, Uri.UriSchemeNetTcp, componentType, ip);

                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Verbose,
                    0,
                    "GetEndpointForComponentAndService: (Component {0} Service {1}) Found endpoint {2}.",
                    componentType, serviceType, uri);


                if (uri != null)
                {
                    resolveDiagString = $"Found in database (based on machine being set)";

                    if (authenticate)
                    {
                        resolveDiagString = "Found in database (based on machine being set) and authenticated.";
                        uri = AuthenticateEndpoint(componentType, uri);

                        s_trace.TraceEvent(System.Diagnostics.TraceEventType.Verbose,
                            0,
                            "GetEndpointForComponentAndService: (Component {0} Service {1}) Authenticated endpoint to give {2}.",
                            componentType, serviceType, uri);
                    }
                }

                return uri;
            }

            // An address that is not a legal adapter IPv4 address is replaced by loopback, so
            // local lookup still works. The counter grows on each bad lookup and is reset on a
            // good one, which lets the warning be throttled exponentially.
            var mainIpAddress = Singleton<NetworkUtils.HostNetworkInfo>.Instance.GetMainIpAddress();
            if (!IpAddressUtils.IsLegalAdapterIpv4Address(mainIpAddress))
            {
                mainIpAddress = System.Net.IPAddress.Loopback.ToString();
                m_mainIpAddressIsInvalid++;
                if (!ExpBackoffThrottler.ShouldThrottle(m_mainIpAddressIsInvalid))
                {
                    s_trace.TraceEvent(System.Diagnostics.TraceEventType.Warning,
                        0,
                        $"GetEndpointForComponentAndService: Main IP address is invalid, using loopback address: \"{mainIpAddress}\"");
                }
            }
            else
            {
                m_mainIpAddressIsInvalid = 0;
            }

            // We only consider named pipes if scheme not explicitly set to TCP.
            if (schemeToMatch != Uri.UriSchemeNetTcp)
            {
                // Named pipes are tried before TCP, so a service offering both locally resolves to
                // the pipe unless the caller asked for TCP.
                resolveDiagString = "Looked in database (looked for named pipe)";

                var namedPipeUri = NetworkDatabase.Instance.FindEndpoint(serviceType, Uri.UriSchemeNetPipe, componentType, mainIpAddress);
                if (namedPipeUri != null)
                {
                    s_trace.TraceEvent(System.Diagnostics.TraceEventType.Verbose,
                        0,
                        "GetEndpointForComponentAndService: (Component {0} Service {1}) Found local pipe {2}.",
                        componentType, serviceType, namedPipeUri);

                    resolveDiagString = $"Found in database (looked for named pipe)";

                    // Pipe endpoints are returned without authentication even when authenticate is
                    // true, just as AuthenticateEndpoint would let them through.
                    return namedPipeUri;
                }
            }

            // Local TCP lookup runs whether or not schemeToMatch was given.
            var tcpEndpoint = NetworkDatabase.Instance.FindEndpoint(serviceType, Uri.UriSchemeNetTcp, componentType, mainIpAddress);

            resolveDiagString = "Looked in database (looked for TCP)";

            if (tcpEndpoint != null)
            {
                resolveDiagString = $"Found in database (looked for TCP)";

                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Verbose,
                    0,
                    "GetEndpointForComponentAndService: (Component {0} Service {1}) Found local TCP/IP endpoint {2}.", componentType, serviceType, tcpEndpoint);


                if (authenticate)
                {
                    resolveDiagString = "Found in database (looked for TCP) and authenticated";
                    tcpEndpoint = AuthenticateEndpoint(componentType, tcpEndpoint);

                    s_trace.TraceEvent(System.Diagnostics.TraceEventType.Verbose,
                        0,
                        "GetEndpointForComponentAndService: (Component {0} Service {1}) Authenticated endpoint to give {2}.", componentType, serviceType, tcpEndpoint);
                }

                return tcpEndpoint;
            }

            // The network group is used only when this component was registered for it and every
            // earlier step found nothing.
            ResolveInfo resolveInfo;
            bool useNetworkGroupForEndpoint;
            lock (m_componentsWeResolveUsingNetworkGroup)
            {
                useNetworkGroupForEndpoint = m_componentsWeResolveUsingNetworkGroup.TryGetValue(componentType, out resolveInfo);
            }

            if (useNetworkGroupForEndpoint)
            {
                resolveDiagString = "Looked in Network Group";

                // MachineRanks is copied to an array, so the stored set itself is not passed to
                // the database.
                var resolvedEndpoint = NetworkDatabase.Instance.FindGroupedEndpoint(serviceType,
                    componentType, resolveInfo.MachineRanks.ToArray(), resolveInfo.NetworkIndex);

                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Verbose,
                    0,
                    "GetEndpointForComponentAndService: (Component {0} Service {1}) Found grouped endpoint {2}.", componentType, serviceType, resolvedEndpoint);

                if (resolvedEndpoint != null)
                {
                    resolveDiagString = "Found in Network Group";

                    if (authenticate)
                    {
                        resolveDiagString = "Found in Network Group and authenticated";
                        resolvedEndpoint = AuthenticateEndpoint(componentType, resolvedEndpoint);

                        s_trace.TraceEvent(System.Diagnostics.TraceEventType.Verbose,
                            0,
                            "GetEndpointForComponentAndService: (Component {0} Service {1}) Authenticated endpoint to give {2}.",
                            componentType, serviceType, resolvedEndpoint);
                    }

                    return resolvedEndpoint;
                }
            }

            return null;
        }

        /// <summary>
        /// Raised on the thread pool, so handlers run after DisconnectionRequest has returned, with
        /// no order guaranteed between calls; handler exceptions are logged.
        /// </summary>
        private void RaiseDisconnectFromComponent(NetworkComponentType componentType)
        {
            Task.Run(() =>
            {
                try
                {
                    ThreadManager.AddAndSetDebugName("RaiseDisconnectFromComponent");

                    DisconnectFromComponent?.Invoke(this, new DisconnectFromComponentEventArgs { Component = componentType });
                }

                catch (Exception e)
                {
                    s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                        0,
                        "RaiseDisconnectFromComponent: {0}", e);

                }
                finally
                {
                    ThreadManager.ClearDebugName();
                }
            }
            );
        }

        /// <summary>
        /// Asynchronous like RaiseDisconnectFromComponent, so this and the subscriber callbacks
        /// started just after it may run in any order.
        /// </summary>
        private void RaiseComponentEndpointChanged(NetworkComponentType componentType)
        {
            Task.Run(() =>
                {
                    try
                    {
                        ThreadManager.AddAndSetDebugName("RaiseComponentEndpointChanged");

                        ComponentEndpointChanged?.Invoke(this, new ComponentEndpointChangedEventArgs { Component = componentType });
                    }

                    catch (Exception e)
                    {
                        s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                            0,
                            "RaiseComponentEndpointChanged: {0}", e);
                    }
                    finally
                    {
                        ThreadManager.ClearDebugName();
                    }
                }
            );
        }

        /// <summary>
        /// An unparseable target name is ignored without logging. Enum.TryParse is case-sensitive
        /// here because ignoreCase is false.
        /// </summary>
        public void DisconnectionRequest(string callerNetworkType, string disconnectFromNetworkType)
        {
            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                0,
                "DisconnectionRequest: Got disconnection request from component {0} to disconnect from component {1}",
                callerNetworkType, disconnectFromNetworkType);

            if (Enum.TryParse(disconnectFromNetworkType, false, out NetworkComponentType type))
            {
                RaiseDisconnectFromComponent(type);
            }
        }

        /// <summary>
        /// Passes the change on locally only when the caller is this process's configured master
        /// for the changed component, because only then do our lookups depend on that caller. An
        /// unparseable changed type is dropped silently, while an unparseable caller is logged.
        /// </summary>
        public void EndpointForComponentChangedNotification(string callerNetworkComponentType, string changedNetworkComponentType)
        {
            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                0,
                "EndpointForComponentChangedNotification: Got endpoint changed notification from component {0} for change of endpoint for component {1}",
                callerNetworkComponentType, changedNetworkComponentType);

            if (Enum.TryParse(callerNetworkComponentType, false, out NetworkComponentType callerType))
            {
                if (Enum.TryParse(changedNetworkComponentType, false, out NetworkComponentType changedType))
                {
                    var callerIsMasterOfChangedType = false;
                    lock (m_masters)
                    {
                        if (m_masters.ContainsKey(changedType))
                        {
                            // Masters are stored as nullable values, so a null entry counts as "no
                            // master".
                            if (m_masters[changedType] != null)
                            {
                                if (m_masters[changedType].Value == callerType)
                                {
                                    callerIsMasterOfChangedType = true;
                                }
                            }
                        }
                    }

                    if (callerIsMasterOfChangedType)
                    {
                        s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                            0,
                            "EndpointForComponentChangedNotification: Our master called.");
                        RaiseComponentEndpointChanged(changedType);
                    }
                }

            }
            else
            {
                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                    0,
                    "EndpointForComponentChangedNotification: Could not convert caller's component type of {0}", callerNetworkComponentType);
            }
        }


        /// <summary>
        /// Acted on only when the caller is the configured surface-ID master. Each notification is
        /// appended to m_surfaceIdNotificationTask, so they run in sequence. The passed surfaceId
        /// is used only for logging; the new value is fetched again from the master on the next
        /// GetSurfaceId.
        /// </summary>
        public void SurfaceIdForComponentChangedNotification(string callerNetworkComponentType, short? surfaceIdAsInt)
        {
            SurfaceId? surfaceId = null;
            if (surfaceIdAsInt != null)
            {
                surfaceId = new SurfaceId(surfaceIdAsInt.Value);
            }

            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                0,
                "SurfaceIdForComponentChangedNotification: Got SurfaceId changed notification from component " +
                callerNetworkComponentType + " with SurfaceId " + (surfaceId?.ToString() ?? "null"));

            if (Enum.TryParse(callerNetworkComponentType, false, out NetworkComponentType callerType))
            {
                if ((m_surfaceIdMaster != null) && (callerType == m_surfaceIdMaster.Value))
                {
                    if (m_surfaceIdNotificationTask == null)
                    {
                        m_surfaceIdNotificationTask = Task.Run(() => SurfaceIdForComponentChangedNotificationTask(callerNetworkComponentType, surfaceId));
                    }
                    else
                    {
                        // ContinueWith runs the next handler even if the previous task faulted, so
                        // one failure does not stop later notifications.
                        m_surfaceIdNotificationTask = m_surfaceIdNotificationTask.ContinueWith(antecedent => SurfaceIdForComponentChangedNotificationTask(callerNetworkComponentType, surfaceId));
                    }
                }
            }
            else
            {
                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                    0,
                    "SurfaceIdForComponentChangedNotification: Could not convert caller's component type of {0}", callerNetworkComponentType);
            }
        }

        /// <summary>
        /// Invalidates the cache and increases the generation before raising the event, so that
        /// handlers calling GetSurfaceId go back to the master. Handlers run synchronously on this
        /// task's thread, and their exceptions are logged here.
        /// </summary>
        private void SurfaceIdForComponentChangedNotificationTask(string callerNetworkComponentType, SurfaceId? surfaceId)
        {
            try
            {
                lock (m_surfaceIdMasterCacheLock)
                {
                    m_surfaceIdFromSurfaceIdMasterValid = false;
                    m_surfaceIdFromSurfaceIdMaster = null;
                    m_surfaceIdFromSurfaceIdMasterGeneration++;

                    s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                    0,
                    "SurfaceIdForComponentChangedNotificationTask: Invalidate m_surfaceIdFromSurfaceIdMaster....");
                }

                var ticks = Environment.TickCount;
                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                    0,
                    "SurfaceIdForComponentChangedNotificationTask: Notification from " +
                    "component " + callerNetworkComponentType + " with SurfaceId " + ((surfaceId != null) ? surfaceId.Value.ToString() : "null") +
                    " STARTS @" + ticks);

                    ThreadManager.AddAndSetDebugName("SurfaceIdForComponentChangedNotification");

                    s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                        0,
                        "SurfaceIdForComponentChangedNotificationTask: It's our surface master. Raise surface ID changed.");
                    RaiseSurfaceIdChanged();

                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                    0,
                    "SurfaceIdForComponentChangedNotificationTask: Notification from " +
                    $"component {callerNetworkComponentType} (started @{ticks}) ENDS after {Environment.TickCount - ticks}");
            }
            catch(Exception ex)
            {
                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                    0,
                    "SurfaceIdForComponentChangedNotificationTask: Task failed with {0}", ex);
            }
            finally
            {
                ThreadManager.ClearDebugName();
            }
        }

        /// <summary>
        /// Calls the subscriber's callback only if it reports callback version 3 or higher, because
        /// older callers lack SurfaceIdForComponentChanged; a null surfaceIdInt means there is no
        /// surface ID.
        /// </summary>
        private void InformSubscriberOfSurfaceIdChangeAsync(OperationContext subscriber, NetworkComponentType subscriberComponentType, short? surfaceIdInt)
        {
            Task.Run(() =>
                    {
                        try
                        {
                            ThreadManager.AddAndSetDebugName("InformSubscribersOfSurfaceIdChangeAsync");

                            var connection = subscriber.GetCallbackChannel<IConnectionServiceCallback>();
                            var version = connection.ConnectionCallbackVersion();
                            if (version >= 3)
                            {
                                connection.SurfaceIdForComponentChanged(NetworkDatabase.Instance.ComponentType.ToString(), surfaceIdInt);
                            }
                            else
                            {
                                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                                    0,
                                    "InformSubscribersOfSurfaceIdChangeAsync: Version too old ({0}) calling {1}",
                                    version, subscriberComponentType);
                            }
                        }
                        catch (Exception e)
                        {
                            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                                0,
                                "InformSubscribersOfSurfaceIdChangeAsync: Call back to subscriber {0} failed with {1}",
                                subscriberComponentType, e);
                        }
                        finally
                        {
                            ThreadManager.ClearDebugName();
                        }
                    }
            );
        }

        /// <summary>
        /// Gives the timer callback a reference to its own Timer so that it can dispose it.
        /// </summary>
        private class SurfaceIdChangeInfo
        {
            public SurfaceIdChangeInfo()
            {
            }

            public Timer Timer { get; set; }
        }

        /// <summary>
        /// Merges bursts: the first call starts a two-second one-shot timer, and calls made while
        /// it is pending are dropped. The timer callback reads the surface ID when it fires, so
        /// subscribers receive the latest value. For example, SetConnectivityMode followed within
        /// two seconds by SetConnectionIndex sends one notification that reflects both.
        /// </summary>
        private void InformSubscribersOfSurfaceIdChange()
        {
            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                0,
                "KICK OFF inform subscribers of surface ID change...");

            lock (m_informSubscribersOfSurfaceIdChangeLock)
            {
                if (m_informSubscribersOfSurfaceIdChangePending)
                {
                    return;
                }

                m_informSubscribersOfSurfaceIdChangePending = true;

                var surfaceIdChange = new SurfaceIdChangeInfo();

                surfaceIdChange.Timer = new Timer(
                    InformSubscribersOfSurfaceIdChangeTimerCallback,
                    surfaceIdChange,
                    TimeSpan.FromSeconds(2),
                    Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Clears the pending flag under the lock before it reads the surface ID, so a change
        /// arriving during the send schedules another notification instead of being lost.
        /// </summary>
        private void InformSubscribersOfSurfaceIdChangeTimerCallback(object state)
        {
            try
            {
                ThreadManager.AddAndSetDebugName("InformSubscribersOfSurfaceIdChangeTimerCallback");

                lock (m_informSubscribersOfSurfaceIdChangeLock)
                {
                    m_informSubscribersOfSurfaceIdChangePending = false;

                    var surfaceIdChange = (SurfaceIdChangeInfo)state;
                    surfaceIdChange.Timer.Dispose();
                }

                // The context list is read before GetSurfaceId, which may block on the surface-ID
                // master.
                var operationContexts = m_contextManager.GetOperationContexts();

                var surfaceId = GetSurfaceId();
                short? surfaceIdInt = null;
                if (surfaceId != null)
                {
                    // SurfaceId is converted to its short form for the wire, and the receiving
                    // side rebuilds it with new SurfaceId(short).
                    surfaceIdInt = (short) surfaceId.Value;
                }

                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                    0,
                    "INFORM subscribers our surface ID has changed to " + (surfaceId?.ToString() ?? "null"));

                foreach (var operationContext in operationContexts)
                {
                    InformSubscriberOfSurfaceIdChangeAsync(operationContext.Value, operationContext.Key, surfaceIdInt);
                }
            }
            catch (Exception ex)
            {
                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                    0,
                    $"InformSubscribersOfSurfaceIdChangeTimerCallback: Failed with {ex}");

                // When the process is configured so that unhandled exceptions terminate it, the
                // exception is rethrown out of the timer callback instead of only being logged.
                if (ProcessUtil.UnhandledExceptionsTerminateProcess)
                {
                    throw;
                }
            }
            finally
            {
                ThreadManager.ClearDebugName();
            }
        }

        /// <summary>
        /// Changes only the local mode, which matters only while no surface-ID master is set. It
        /// raises the local event and schedules the merged subscriber notification.
        /// </summary>
        public void SetConnectivityMode(ConnectivityMode connectivityMode)
        {
            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                0,
                "SetConnectivityMode: ConnectivityMode set to {0}", connectivityMode);

            m_connectivityModeForSurfaceId = connectivityMode;

            RaiseSurfaceIdChanged();

            InformSubscribersOfSurfaceIdChange();
        }

        /// <summary>
        /// Called directly or from AuthenticateEndpoint. Passing null has the same effect as
        /// ClearSurfaceId.
        /// </summary>
        public void SetConnectionIndex(int? connectionIndex)
        {
            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                0,
                "SetConnectionIndex: Connection index set to {0}", connectionIndex);

            m_connectionIndexForSurfaceId = connectionIndex;

            RaiseSurfaceIdChanged();

            InformSubscribersOfSurfaceIdChange();
        }

        /// <summary>
        /// Removes the local index, so GetSurfaceId returns null when no master is set, and both
        /// notifications go out.
        /// </summary>
        public void ClearSurfaceId()
        {
            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                0,
                "ClearSurfaceId: Connection index cleared.");

            m_connectionIndexForSurfaceId = null;

            RaiseSurfaceIdChanged();

            InformSubscribersOfSurfaceIdChange();
        }

        /// <summary>
        /// Neither raises SurfaceIdChanged nor clears the master cache; the next GetSurfaceId asks
        /// the new master unless a cached answer is still valid.
        /// </summary>
        public void SetSurfaceIdMaster(NetworkComponentType componentType)
        {
            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                0,
                "SetSurfaceIdMaster: Surface ID master set to {0}.", componentType);

            m_surfaceIdMaster = componentType;
        }

        /// <summary>
        /// A surface-ID master, once set, always takes precedence over the local values. Without
        /// one, a local ID exists only while a connection index is set; for example, index 3 gives
        /// new SurfaceId(current mode, 3). On null, a single internal five-second poll is started,
        /// and it raises SurfaceIdChanged once a value appears.
        /// </summary>
        public SurfaceId? GetSurfaceId()
        {
            SurfaceId? surfaceId = null;

            if (m_surfaceIdMaster != null)
            {
                surfaceId = ContactMasterAndGetSurfaceId(m_surfaceIdMaster.Value);
            }
            else if (m_connectionIndexForSurfaceId != null)
            {
                surfaceId = new SurfaceId(m_connectivityModeForSurfaceId, m_connectionIndexForSurfaceId.Value);
            }

            if (surfaceId == null)
            {
                lock (m_registeredSurfaceIdCallbackLock)
                {
                    // The flag stays true until SurfaceIdUpdateCallback runs, so repeated null
                    // results do not stack timers.
                    if (!m_registeredCallback)
                    {
                        s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                            0,
                            "GetSurfaceId: Register to be called back when Surface ID changes.");

                        RegisterCallback(SurfaceIdUpdateCallback, this);
                        m_registeredCallback = true;
                    }
                }
            }

            return surfaceId;
        }

        /// <summary>
        /// Clears the flag so that a later null result can start a new poll, then tells local
        /// listeners that a surface ID is now available.
        /// </summary>
        private void SurfaceIdUpdateCallback(object state, SurfaceId? surfaceId)
        {
            lock (m_registeredSurfaceIdCallbackLock)
            {
                m_registeredCallback = false;
            }

            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                0,
                "SurfaceIdUpdateCallback: Raising Surface ID Changed.");

            RaiseSurfaceIdChanged();
        }

        /// <summary>
        /// State for one five-second poll. The timer reference is set after construction so that
        /// the callback can dispose its own timer.
        /// </summary>
        private class SurfaceIdTimerCallbackData
        {
            public SurfaceIdTimerCallbackData()
            {
            }

            public Timer CallbackTimer { get; set; }
            public Action<object, SurfaceId?> CallbackAction { get; set; }
            public object CallbackState { get; set; }
        }

        /// <summary>
        /// Starts a one-shot timer that fires after five seconds; SurfaceIdTimerCallback re-arms it
        /// until a surface ID is available.
        /// </summary>
        private void RegisterCallback(Action<object, SurfaceId?> callbackAction, object callbackState)
        {
            var callbackData = new SurfaceIdTimerCallbackData{CallbackAction = callbackAction, CallbackState = callbackState};

            var callbackTimer = new Timer(SurfaceIdTimerCallback, callbackData, TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
            callbackData.CallbackTimer = callbackTimer;
        }

        /// <summary>
        /// Returns the ID at once when it is known. Otherwise it returns null and calls
        /// callbackAction once, from a timer thread, when an ID first becomes available.
        /// </summary>
        public SurfaceId? GetSurfaceIdCallback(Action<object, SurfaceId?> callbackAction, object callbackState)
        {
            var surfaceId = GetSurfaceId();
            if (surfaceId == null)
            {
                RegisterCallback(callbackAction, callbackState);
            }

            return surfaceId;
        }

        /// <summary>
        /// The callback always runs exactly once: immediately on the caller's thread if the ID is
        /// known, otherwise later from the poll.
        /// </summary>
        public void GetSurfaceIdCallbackAlways(Action<object, SurfaceId?> callbackAction, object callbackState)
        {
            var surfaceId = GetSurfaceIdCallback(callbackAction, callbackState);
            if (surfaceId != null)
            {
                callbackAction.Invoke(callbackState, surfaceId);
            }
        }

        /// <summary>
        /// Each tick calls GetSurfaceId, which may contact the master. If a value is found, the
        /// callback is invoked and the timer disposed; otherwise the timer is re-armed for another
        /// five seconds. An exception from GetSurfaceId or from the callback is logged and the
        /// timer is not re-armed, so polling stops for that registration.
        /// </summary>
        private void SurfaceIdTimerCallback(object state)
        {
            try
            {
                ThreadManager.AddAndSetDebugName("SurfaceIdTimerCallback");

                var surfaceId = GetSurfaceId();
                if (surfaceId.HasValue)
                {
                    ((SurfaceIdTimerCallbackData)state).CallbackAction.Invoke(((SurfaceIdTimerCallbackData)state).CallbackState, surfaceId);
                    ((SurfaceIdTimerCallbackData) state).CallbackTimer.Dispose();
                }
                else
                {
                    ((SurfaceIdTimerCallbackData)state).CallbackTimer.Change(TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
                }
            }
            catch(Exception ex)
            {
                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                    0,
                    "SurfaceIdTimerCallback: Exception: {0}", ex);
            }
            finally
            {
                ThreadManager.ClearDebugName();
            }
        }

        /// <summary>
        /// A valid cache, including a cached null, is returned without contacting the master. The
        /// cache is filled only after a successful call and is invalidated only by a master
        /// notification; an answer asked for before a notification is not stored. Failures return
        /// null and leave the cache invalid, so the next call tries the master again.
        /// </summary>
        private SurfaceId? ContactMasterAndGetSurfaceId(NetworkComponentType masterComponentType)
        {
            try
            {
                int generation;
                lock (m_surfaceIdMasterCacheLock)
                {
                    if (m_surfaceIdFromSurfaceIdMasterValid)
                    {
                        return m_surfaceIdFromSurfaceIdMaster;
                    }

                    // Snapshot of the generation. If a master notification arrives during the
                    // remote call, the generation no longer matches and the answer is returned
                    // without being cached.
                    generation = m_surfaceIdFromSurfaceIdMasterGeneration;
                }

                var client = GetCommunicationClientForComponent(masterComponentType);
                if (client != null)
                {
                    if (client.ConnectedOk)
                    {
                        try
                        {
                            lock (client.ClientLock)
                            {
                                SurfaceId? surfaceId = null;
                                // Asks the master for the surface ID it holds for this process's
                                // component type.
                                var surfaceIdInt = client.Client.GetSurfaceIdOfComponent(NetworkDatabase.Instance.ComponentType.ToString());
                                if (surfaceIdInt != null)
                                {
                                    surfaceId = new SurfaceId(surfaceIdInt.Value);
                                }

                                lock (m_surfaceIdMasterCacheLock)
                                {
                                    // For example, with generation 4 taken before the call and a
                                    // notification raising it to 5 during the call, the reply is
                                    // returned but the cache stays invalid, so the next call asks
                                    // the master again.
                                    if (generation != m_surfaceIdFromSurfaceIdMasterGeneration)
                                    {
                                        return surfaceId;
                                    }

                                    m_surfaceIdFromSurfaceIdMasterValid = true;
                                    m_surfaceIdFromSurfaceIdMaster = surfaceId;

                                    s_trace.TraceEvent(System.Diagnostics.TraceEventType.Information,
                                        0,
                                        "ContactMasterAndGetSurfaceId: m_surfaceIdFromSurfaceIdMaster set to {" +
                                        ((surfaceId != null) ? surfaceId.Value.ToString() : "null") + "}");
                                }

                                return surfaceId;
                            }
                        }
                        catch (Exception e)
                        {
                            s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                                0,
                                "ContactMasterAndGetSurfaceId: Exception getting SurfaceId: {0}", e);
                        }
                    }
                    else
                    {
                        s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                            0,
                            "ContactMasterAndGetSurfaceId: Failed to connect!");
                    }
                }
            }
            catch (Exception e)
            {
                s_trace.TraceEvent(System.Diagnostics.TraceEventType.Error,
                    0,
                    "ContactMasterAndGetSurfaceId: Exception: {0}", e);
            }

            return null;
        }

        /// <summary>
        /// Registers the CONnections level under the shared Network level; FindOrAddLevel reuses
        /// that level if another part of the program has already added it.
        /// </summary>
        private void AddTerminalCommands()
        {
            const string networkCommand = "Network";
            const string networkCommandHelp = "Network commands.";
            var networkCommandLevel = Singleton<CmdInterp.Interp>.Instance.FindOrAddLevel(networkCommand, networkCommandHelp);

            const string connectionsCommand = "CONnections";
            const string connectionsCommandHelp = "Network Connection Manager - see what we're connecting to.";
            var connectionsLevel = new CmdInterp.CmdLevel(connectionsCommand, connectionsCommandHelp);
            connectionsLevel.AddCmd(new Cmd("Machines", "Show the machine to use for each component.", MachinesCmd));
            connectionsLevel.AddCmd(new Cmd("MAsters", "Show the master to ask about each component.", MastersCmd));
            connectionsLevel.AddCmd(new Cmd("Ignores", "Show any services which ignore machine and master for a particular component", IgnoresCmd));
            connectionsLevel.AddCmd(
                new Cmd("Endpoints", "[service name] Show endpoints all components (service name must be full name e.g. PRIRORA.YourService.IYourService).", EndpointCmd, new OptionalArgument("serviceName", "Service Name (IAssignerService for instance")));
            connectionsLevel.AddCmd(new Cmd("NetworkGrouped", "Show components which can be resolved using Network Group", NetworkGroupCmd));
            connectionsLevel.AddCmd(new Cmd("SurfaceId", "Show the Surface ID information.", SurfaceIdCmd));
            connectionsLevel.AddCmd(new Cmd("Clients", "Show the ConnectionService client for each component.", ClientsCmd));
            networkCommandLevel.AddCmd(connectionsLevel);
        }

        /// <summary>
        /// Lists every component ever asked for, not only those that have a client; one without a
        /// live client in m_clients is shown as disconnected.
        /// </summary>
        private void ClientsCmd()
        {
            lock (m_clients)
            {
                Console.WriteLine("ConnectionService Clients:");
                foreach (var componentType in m_connectionServiceClientComponents)
                {
                    var connected = m_clients.ContainsKey(componentType) && m_clients[componentType].ConnectedOk;
                    Console.WriteLine(
                        $"Component {componentType} Client is {(connected ? "Connected" : "Disconnected")}");
                }
            }
        }

        /// <summary>
        /// Reading the master into a local variable keeps the message consistent if the master
        /// changes during the command. Note that GetSurfaceId here can contact the master and may
        /// start the internal poll.
        /// </summary>
        private void SurfaceIdCmd()
        {
            Console.WriteLine("Local ConnectivityMode: {0}", m_connectivityModeForSurfaceId);
            Console.WriteLine("Local Connection Index: {0}", m_connectionIndexForSurfaceId?.ToString(CultureInfo.InvariantCulture) ?? "Not Set.");

            var surfaceIdMaster = m_surfaceIdMaster;
            if (surfaceIdMaster != null)
            {
                var surfaceId = GetSurfaceId();
                Console.WriteLine("Surface ID Master: {0} Surface ID: {1}", surfaceIdMaster.Value,
                    surfaceId.HasValue ? surfaceId.ToString() : "Could not get surface ID from master.");
            }
            else
            {
                var surfaceId = GetSurfaceId();
                Console.WriteLine("Surface ID is defined locally as {0}", surfaceId.HasValue ? surfaceId.ToString() : "No local surface ID.");
            }
        }

        /// <summary>
        /// Resolves without authentication for every NetworkComponentType value, so it can contact
        /// masters and open nothing else. The diagnostic text shows which step produced each
        /// answer.
        /// </summary>
        private void EndpointCmd(UserArgumentValues args)
        {
            // Default service when no name is given; a given name must be the full type name,
            // because lookups compare full names.
            var serviceType = "PRIRORA.AssignerService.IAssignerService";
            if (args.ArgumentIsPresent("serviceName"))
            {
                args.GetValueForArgument("serviceName", out serviceType);
            }

            Console.WriteLine("{0} Endpoints:", serviceType);

            foreach (var o in Enum.GetValues(typeof(NetworkComponentType)))
            {
                var componentType = (NetworkComponentType)o;

                var endpoint = GetEndpointForComponentAndService(componentType, serviceType, false, null, out var resolveDiagInfo);
                Console.WriteLine($"Component: {componentType} endpoint: {(endpoint == null ? "NONE" : endpoint.AbsoluteUri)} ({resolveDiagInfo})\"");
            }
        }

        /// <summary>
        /// Shortens each service name to the text after its last dot, so "PRIRORA.A.IFoo" shows as
        /// "IFoo". A name with no dot stays whole, because LastIndexOf returns -1 and Substring(0)
        /// keeps everything.
        /// </summary>
        private string IgnoreString(NetworkComponentType component)
        {
            var ignoreString = "";
            if (m_servicesWhichIgnoreMasterOrMachine.TryGetValue(component, out var setOfServices))
            {
                ignoreString = "(apart from these services " +
                               setOfServices.ToAllString(str => str.Substring(str.LastIndexOf('.')+1))+" which stay local)";
            }

            return ignoreString;
        }

        /// <summary>
        /// Prints each component's stored address, which may be the "Blank IP Address" sentinel,
        /// together with any services that bypass it.
        /// </summary>
        private  void MachinesCmd()
        {
            lock (m_machines)
            {
                if (m_machines.Count > 0)
                {
                    Console.WriteLine("Machines:");
                    foreach (var machine in m_machines)
                    {
                        Console.WriteLine($"  Component {machine.Key} is on machine {machine.Value} {IgnoreString(machine.Key)}");
                    }
                }
                else
                {
                    Console.WriteLine("No machines configured.");
                }
            }
        }

        /// <summary>
        /// A master shown here is consulted for every service of that component except those in its
        /// ignore set.
        /// </summary>
        private void MastersCmd()
        {
            lock (m_masters)
            {
                Console.WriteLine("Masters:");
                if (m_masters.Count > 0)
                {
                    foreach (var masters in m_masters)
                    {
                        Console.WriteLine($"  For component {masters.Key} we ask master {masters.Value} {IgnoreString(masters.Key)}");
                    }
                }
                else
                {
                    Console.WriteLine("No masters configured.");
                }
            }
        }

        /// <summary>
        /// Prints nothing at all when no ignore sets exist.
        /// </summary>
        private void IgnoresCmd()
        {
            lock (m_servicesWhichIgnoreMasterOrMachine)
            {
                foreach (var serviceSet in m_servicesWhichIgnoreMasterOrMachine)
                {
                    Console.WriteLine($"  For component {serviceSet.Key} services {serviceSet.Value.ToAllString(str => str.Substring(str.LastIndexOf('.') + 1))} will ignore machine/master.");
                }
            }
        }

        /// <summary>
        /// Shows both loaded and runtime entries; the Info Source column tells them apart.
        /// </summary>
        private void NetworkGroupCmd()
        {
            lock (m_componentsWeResolveUsingNetworkGroup)
            {
                if (m_componentsWeResolveUsingNetworkGroup.Any())
                {
                    Console.WriteLine("The following components can be resolved using Network Group:");
                    foreach (var data in m_componentsWeResolveUsingNetworkGroup)
                    {
                        Console.WriteLine($"  {data.Key}: " +
                                          $"Ranks: [{data.Value.MachineRanks.AsString(false, false, ",")}] | " +
                                          $"Network Index: {data.Value.NetworkIndex?.ToString() ?? "Any"} | " +
                                          $"Info Source: {data.Value.ResolveInfoSource}");
                    }
                }
                else
                {
                    Console.WriteLine("No components are resolved using Network Group.");
                }
            }
        }
    }
}
