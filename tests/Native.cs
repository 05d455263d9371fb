using System;
using System.Runtime.InteropServices;

namespace GstApp.Tests {
	/// <summary>
	/// A videotestsrc of a few buffers into an appsink named sink, as a program joins them; stopped
	/// and released on dispose.
	/// </summary>
	sealed class Stream : IDisposable {
		public readonly Gst.Bin Pipeline;
		public readonly AppSink Sink;

		public Stream(int buffers) {
			Gst.Functions.Init();
			Pipeline = Gst.Functions.ParseLaunch($"videotestsrc num-buffers={buffers} ! appsink name=sink");
			Sink = Pipeline.GetByName<AppSink>("sink");
		}

		public void Dispose() {
			Pipeline.SetState(Gst.State.Null);
			Sink.Dispose();
			Pipeline.Dispose();
		}
	}

	/// <summary>
	/// What the tests read off native objects that the library does not surface.
	/// </summary>
	static class Native {
		public static readonly Gst.ClockTime Short = (Gst.ClockTime) 200_000_000ul;
		public static readonly Gst.ClockTime Long = (Gst.ClockTime) 2_000_000_000ul;

		// The first field of an instance is its class, whose first field is the GType
		public static GObject.Type TypeOf(GObject.Object obj) => (GObject.Type) (nuint) Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj.Handle.DangerousGetHandle()));

		// "sample", or an event's type name (GstEvent.type follows the 64 bytes of GstMiniObject)
		public static string Describe(Gst.MiniObject obj) {
			var instance = obj.Handle.DangerousGetHandle();
			var type = Marshal.PtrToStringUTF8(g_type_name((nuint) Marshal.ReadIntPtr(instance)));
			return type == "GstSample" ? "sample" : Marshal.PtrToStringUTF8(gst_event_type_get_name(Marshal.ReadInt32(instance, 64)));
		}

		[DllImport("libgstreamer-1.0.so.0")]
		public static extern string gst_object_get_name(IntPtr obj);
		[DllImport("libgobject-2.0.so.0")]
		public static extern void g_signal_emit_by_name(IntPtr instance, string signal, out IntPtr result);
		[DllImport("libgobject-2.0.so.0")]
		public static extern void g_signal_emit_by_name(IntPtr instance, string signal, ulong timeout, out IntPtr result);
		[DllImport("libgobject-2.0.so.0")]
		private static extern IntPtr g_type_name(nuint type);
		[DllImport("libgstreamer-1.0.so.0")]
		private static extern IntPtr gst_event_type_get_name(int type);
	}
}
