using System.ServiceModel;
using PRIRORA.NetworkAuthentication;
using PRIRORA.NetworkTypes.NetworkConnectionServiceTypes;
using PRIRORA.NetworkUtils.Platform;

namespace PRIRORA.NetworkConnectionManagerLib
{
	#region NetworkConnectionManager Communication Contracts

	// This is a WCF interface that is to be implemented by NetworkConnectionManager.
	// It must inherit the keep alive interface to support peer heartbeats.
	[ServiceContract(Namespace = "http://PRIRORA.ConnectionService", CallbackContract = typeof(IConnectionServiceCallback))]
	internal interface IConnectionService : IKeepAlive
	{
		// This operation contract is simply used for version checking
		[OperationContract]
		int ConnectionVersion();

		// This operation contract is used to subscribe to ConnectionService level events
		[OperationContract]
		void Subscribe(string callingComponentType);

		// This operation contract is used to query the endpoint for the desired component type and service type
		[OperationContract]
		string GetEndpointForComponentAndService(string callingComponentType,
			string componentType,
			string serviceType,
			bool authenticate);

		// This operation contract is used to query the SurfaceId of a component
		[OperationContract]
		short? GetSurfaceIdOfComponent( string callingComponentType);
	}

	// This is the WCF callback interface of the connection service. It is used to
	// push connection notifications to components.
	[ServiceContract]
	internal interface IConnectionServiceCallback
	{
		// This operation contract is simply used for version checking
		[OperationContract]
		int ConnectionCallbackVersion();

		// This operation contract is used to request the component disconnect from the network
		[OperationContract]
		void DisconnectionRequest(string callerNetworkType, string disconnectFromNetworkType);

		// This operation contract is used to notify the component that the endpoint of the specified
		// network component has changed
		[OperationContract]
		void EndpointForComponentChanged(string callerNetworkComponentType, string changedNetworkComponentType);

		// This operation contract is used to notify the component that the surface id of the specified network component has changed
		[OperationContract]
		void SurfaceIdForComponentChanged(string callerNetworkComponentType, short? surfaceId);
	}

	#endregion NetworkConnectionManager Communication Contracts
}
