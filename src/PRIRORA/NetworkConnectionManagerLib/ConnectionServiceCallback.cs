/*
 * Callback handlers that forward each notification to NetworkConnectionManager.Instance. The raw
 * string arguments are passed on unparsed, and any parsing is left to the manager. Unlike
 * ConnectionService, every handler traces and swallows exceptions and never rethrows them. Each
 * handler also sets a thread debug name and clears it in finally.
 */
namespace PRIRORA.NetworkConnectionManagerLib {
    #region Using Directives

    using System;
    using System.Diagnostics;

    using PRIRORA.Severity;

    using PRIRORA.UtilsLib;

    #endregion // Using Directives

    public class ConnectionServiceCallback : IConnectionServiceCallback {

        // ****************************
        // Public Operations
        // ****************************

        public const int CurrentVersion = 3;

        /// <summary>
        /// This callback version constant is separate from ConnectionService.CurrentVersion, and
        /// the two differ (3 versus 2).
        /// </summary>
        public int ConnectionCallbackVersion() {
            try {
                ThreadManager.AddAndSetDebugName("ConnectionServiceCallback.ConnectionCallbackVersion");
                return CurrentVersion;
            } finally {
                ThreadManager.ClearDebugName();
            }
        }

        public void DisconnectionRequest(string callerNetworkType, string disconnectFromNetworkType) {
            try {
                ThreadManager.AddAndSetDebugName("ConnectionServiceCallback.DisconnectionRequest");
                // Exceptions from the manager stop here after tracing, so they never reach whoever
                // invoked the callback.
                NetworkConnectionManager.Instance.DisconnectionRequest(callerNetworkType, disconnectFromNetworkType);
            } catch (Exception e) {
                s_trace.TraceEvent(TraceEventType.Error, 0, string.Format("DisconnectionRequest: Failed with {0}", e));
            } finally {
                ThreadManager.ClearDebugName();
            }
        }

        public void EndpointForComponentChanged(string callerNetworkComponentType, string changedNetworkComponentType) {
            try {
                ThreadManager.AddAndSetDebugName("ConnectionServiceCallback.EndpointForComponentChanged");
                NetworkConnectionManager.Instance.EndpointForComponentChangedNotification(callerNetworkComponentType, changedNetworkComponentType);
            } catch (Exception e) {
                s_trace.TraceEvent(TraceEventType.Error, 0, string.Format("EndpointForComponentChanged: Failed with {0}", e));
            } finally {
                ThreadManager.ClearDebugName();
            }
        }

        public void SurfaceIdForComponentChanged(string callerNetworkComponentType, short? surfaceId) {
            try {
                ThreadManager.AddAndSetDebugName("ConnectionServiceCallback.SurfaceIdForComponentChanged");
                // A null surfaceId is passed through unchanged to the manager.
                NetworkConnectionManager.Instance.SurfaceIdForComponentChangedNotification(callerNetworkComponentType, surfaceId);
            } catch (Exception e) {
                s_trace.TraceEvent(TraceEventType.Error, 0, string.Format("SurfaceIdForComponentChanged: Failed with {0}", e));
            } finally {
                ThreadManager.ClearDebugName();
            }
        }

        // ****************************
        // Private Data
        // ****************************
        private static readonly SeverityTraceSource s_trace = new SeverityTraceSource("ConnectionServiceCallback");
    }
}
