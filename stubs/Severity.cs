// Stand-in for PRIRORA.Severity, the maker's tracing library: a small working replacement that is
// a plain System.Diagnostics.TraceSource.

using System.Diagnostics;

namespace PRIRORA.Severity {

	/// <summary>
	/// A named trace source; its listeners and switch come from the application's configuration.
	/// </summary>
	public class SeverityTraceSource : TraceSource {
		public SeverityTraceSource(string name) : base(name) {
		}

		public SeverityTraceSource(string name, SourceLevels defaultLevel) : base(name, defaultLevel) {
		}
	}
}
