namespace GstApp {
	using System;

	/// <summary>
	/// The GStreamer version from which the member's native function exists.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class VersionAttribute : Attribute {
		public string Version { get; }

		public VersionAttribute(string version)
		{
			Version = version;
		}
	}
}
