// Stand-in for the GstBase binding layer, which this project calls but does not hold: only the
// members that GstApp uses.
namespace GstBase {
	public class BaseSink : Gst.Element {
		public BaseSink(GObject.Internal.ObjectHandle handle) : base(handle) {}
	}
}

namespace GstBase.Internal {
	using System.Runtime.InteropServices;

	/// <summary>
	/// GstBaseSinkClass, whose fields nothing here reads: only its size.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 792)]
	public struct BaseSinkClassData {}
}
