#region Using Directives

using System;

using PRIRORA.NetworkDatabaseLib;

using Xunit;

#endregion // Using Directives

namespace PRIRORA.NetworkConnectionManagerLib.Tests {

	public class LookupTests {

		private const string Service = "PRIRORA.Test.ITestService";

		[Fact]
		public void LocalLookupFindsNamedPipeBeforeTcp() {
			TestNetwork.Records(
				$"endpoint 127.0.0.1 LiveAudioServer {Service} net.tcp://127.0.0.1:9001/a",
				$"endpoint 127.0.0.1 LiveAudioServer {Service} net.pipe://localhost/a");
			var manager = new NetworkConnectionManager();

			Assert.Equal("net.pipe://localhost/a", manager.GetEndpointForComponentAndService(NetworkComponentType.LiveAudioServer, Service).AbsoluteUri);
			Assert.Equal("net.tcp://127.0.0.1:9001/a", manager.GetEndpointForComponentAndService(NetworkComponentType.LiveAudioServer, Service, Uri.UriSchemeNetTcp).AbsoluteUri);
			Assert.Null(manager.GetEndpointForComponentAndService(NetworkComponentType.LiveDataServer, Service));
		}
	}
}
