/*
 * Server side of the connection service: each operation turns string component types into
 * NetworkComponentType values and hands the real work to the shared
 * NetworkConnectionManager.Instance. Every operation tags the current thread with a debug name at
 * entry and clears it in a finally block, so the tag is removed even on early return or exception.
 * Failures are traced, then rethrown only when ProcessUtil.UnhandledExceptionsTerminateProcess is
 * set. Otherwise the caller gets nothing or null.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.ServiceModel;

using PRIRORA.NetworkTypes;

using PRIRORA.NetworkDatabaseLib;

using PRIRORA.NetworkUtils.Platform;

using PRIRORA.Severity;

using PRIRORA.UtilsLib;

#endregion // Using Directives

namespace PRIRORA.NetworkConnectionManagerLib {

	/// <summary>
	/// Single makes one instance serve every call, and AddressFilterMode.Any accepts messages
	/// whatever their To address.
	/// </summary>
	[ServiceBehavior(InstanceContextMode=InstanceContextMode.Single, AddressFilterMode=AddressFilterMode.Any)]
	public class ConnectionService : KeepAliveService, IConnectionService {

		// ****************************
		// Public Operations
		// ****************************

		public const int CurrentVersion = 2;

		public int ConnectionVersion() {
			try {
				ThreadManager.AddAndSetDebugName("ConnectionService.ConnectionVersion");
				return CurrentVersion;
			} finally {
				ThreadManager.ClearDebugName();
			}
        }

		public void Subscribe(string callingComponentType) {
			try {
				ThreadManager.AddAndSetDebugName("ConnectionService.Subscribe");
				NetworkComponentType cType;
				// A string that does not parse, for example a misspelt type, is silently dropped
				// and nothing is stored.
				if (Enum.TryParse(callingComponentType, out cType)) {
					NetworkConnectionManager.Instance.StoreSubsciber(cType);
				}
			} catch (Exception e) {
				s_trace.TraceEvent(TraceEventType.Error, 0, string.Format("Subscribe: Failed with {0}", e));
				if (ProcessUtil.UnhandledExceptionsTerminateProcess) {
					throw;
				}
			} finally {
				ThreadManager.ClearDebugName();
			}
		}

		public string GetEndpointForComponentAndService(string callingComponentType, string componentType, string serviceType, bool authenticate) {

			try {

				ThreadManager.AddAndSetDebugName("ConnectionService.GetEndpointForComponentAndService");

				NetworkComponentType cType;
				// Enum.TryParse also accepts numeric strings such as "7", even when no member has
				// that value. Both types must parse, or the caller gets null.
				if (!Enum.TryParse(componentType, out cType)) {
					return null;
				}

				NetworkComponentType callingCType;
				if (!Enum.TryParse(callingComponentType, out callingCType)) {
					return null;
				}

				string scheme = GetCallersScheme();

				Uri uri;
				// Only the authenticated lookup receives the caller's type. The plain lookup uses
				// just the target type, service and scheme.
				if(authenticate) {
					uri = NetworkConnectionManager.Instance.GetAuthenticatedEndpointForComponentAndService(callingCType, cType, serviceType, scheme);
				} else {
					uri = NetworkConnectionManager.Instance.GetEndpointForComponentAndService(cType, serviceType, scheme);
				}

				if(uri != null) {
					return uri.AbsoluteUri;
				}

			} catch (Exception e) {
				s_trace.TraceEvent(TraceEventType.Error, 0, string.Format("GetEndpointForComponentAndService: Failed with {0}", e));
				if (ProcessUtil.UnhandledExceptionsTerminateProcess) {
					throw;
				}
			} finally {
				ThreadManager.ClearDebugName();
			}
			// Reached when the manager found no endpoint, or when an exception was traced and not
			// rethrown.
			return null;
        }

        public short? GetSurfaceIdOfComponent(string callingComponentType) {
			try {
				ThreadManager.AddAndSetDebugName("ConnectionService.GetSurfaceIdOfComponent");

				NetworkComponentType cType;
				if (!Enum.TryParse(callingComponentType, out cType)) {
					return null;
				}

				SurfaceId? surfaceId = NetworkConnectionManager.Instance.GetSurfaceId();
				// The caller's type is only validated and not used in the lookup. Every valid
				// caller gets this process's surface id, converted to short.
				return surfaceId == null ? null : (short?)surfaceId;
			} catch (Exception e) {
				s_trace.TraceEvent(TraceEventType.Error, 0, string.Format("GetSurfaceIdOfComponent: Failed with {0}", e));
				if (ProcessUtil.UnhandledExceptionsTerminateProcess) {
					throw;
				}
			} finally {
				ThreadManager.ClearDebugName();
			}
			return null;
        }

		private static readonly SeverityTraceSource s_trace = new SeverityTraceSource("ConnectionService");
	}
}
