// Stand-in for PRIRORA.NetworkTypes, the maker's shared network types: a small working
// replacement with the surface ID, the connectivity mode and the keep alive contract.

using System.ServiceModel;

namespace PRIRORA.NetworkTypes {

	/// <summary>
	/// Whether a surface is reached inside or outside the system.
	/// </summary>
	public enum ConnectivityMode {
		Internal,
		External
	}

	/// <summary>
	/// A 16-bit surface ID: the connectivity mode in the high byte and the connection index in
	/// the low byte.
	/// </summary>
	public struct SurfaceId {

		// ****************************
		// Public Operations
		// ****************************

		public static readonly SurfaceId DefaultInternalId = new SurfaceId(ConnectivityMode.Internal, 0);

		public SurfaceId(short value) : this((ConnectivityMode)((value >> 8) & 0xFF), value & 0xFF) {
		}

		public SurfaceId(ConnectivityMode connectivityMode, int connectionIndex) {
			ConnectivityMode = connectivityMode;
			ConnectionIndex = connectionIndex;
		}

		public ConnectivityMode ConnectivityMode {
			get;
		}

		public int ConnectionIndex {
			get;
		}

		public static explicit operator short(SurfaceId surfaceId) {
			return (short)(((int)surfaceId.ConnectivityMode << 8) | (surfaceId.ConnectionIndex & 0xFF));
		}

		public override string ToString() {
			return $"{ConnectivityMode}:{ConnectionIndex}";
		}
	}
}

namespace PRIRORA.NetworkTypes.NetworkConnectionServiceTypes {

	/// <summary>
	/// The peer heartbeat that every managed service contract inherits.
	/// </summary>
	[ServiceContract]
	public interface IKeepAlive {
		[OperationContract]
		void KeepAlive();
	}
}
