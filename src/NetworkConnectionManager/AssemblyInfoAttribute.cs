/*
 * Marker attribute whose constructor accepts one string and does nothing with it.
 */
using System;

namespace NetworkConnectionManager {
	internal class AssemblyInfoAttribute : Attribute {
		public AssemblyInfoAttribute(string str) {
		}
	}
}
