// Stand-in for the Gst binding layer, which this project calls but does not hold: only the members
// that GstApp, its example and its tests use, over the native libgstreamer-1.0.
namespace Gst {
	using System;
	using System.Runtime.InteropServices;

	public enum FlowReturn {
		Ok = 0,
		NotLinked = -1,
		Flushing = -2,
		Eos = -3,
		NotNegotiated = -4,
		Error = -5,
		NotSupported = -6,
	}

	public enum URIType {
		Unknown,
		Sink,
		Src,
	}

	public enum State {
		VoidPending,
		Null,
		Ready,
		Paused,
		Playing,
	}

	/// <summary>
	/// The GstURIHandler interface: a native pointer that implements it can be surfaced as its type.
	/// </summary>
	public interface URIHandler : GObject.InstanceFactory {}

	/// <summary>
	/// A time or timeout in nanoseconds, handed to natives as a guint64.
	/// </summary>
	public readonly record struct ClockTime(ulong Value) {
		public static explicit operator ClockTime(ulong value) => new ClockTime(value);
	}

	public static class Functions {
		public static void Init() => Internal.Functions.Init(IntPtr.Zero, IntPtr.Zero);

		/// <summary>
		/// The description must link two or more elements, so that it makes a bin.
		/// </summary>
		public static Bin ParseLaunch(string description) {
			var result = Internal.Functions.ParseLaunch(description, out var error);
			if (!error.IsInvalid)
				throw new GLib.GException(error);
			// A new element is floating: sinking it makes the reference owned.
			return new Bin(new GObject.Internal.ObjectHandle(GObject.Internal.Object.RefSink(result), true));
		}
	}

	public class Element : GObject.Object {
		public Element(GObject.Internal.ObjectHandle handle) : base(handle) {}
		public void SetState(State state) => gst_element_set_state(Handle.DangerousGetHandle(), state);

		[DllImport(Internal.Functions.Library)]
		private static extern int gst_element_set_state(IntPtr element, State state);
	}

	public class Bin : Element {
		public Bin(GObject.Internal.ObjectHandle handle) : base(handle) {}

		/// <summary>
		/// The named child surfaced as T through T's factory, or null when there is none.
		/// </summary>
		public T GetByName<T>(string name) where T : GObject.InstanceFactory {
			var child = gst_bin_get_by_name(Handle.DangerousGetHandle(), name);
			return child == IntPtr.Zero ? default : (T) T.Create(child, true);
		}

		[DllImport(Internal.Functions.Library)]
		private static extern IntPtr gst_bin_get_by_name(IntPtr bin, string name);
	}

	public sealed class Caps {
		public Internal.CapsOwnedHandle Handle { get; }
		public Caps(Internal.CapsOwnedHandle handle) {
			Handle = handle;
		}

		/// <summary>
		/// Null when the string does not describe caps.
		/// </summary>
		public static Caps FromString(string caps) {
			var handle = gst_caps_from_string(caps);
			return handle.IsInvalid ? null : new Caps(handle);
		}
		public override string ToString() => gst_caps_to_string(Handle).ConvertToString();

		[DllImport(Internal.Functions.Library)]
		private static extern Internal.CapsOwnedHandle gst_caps_from_string(string caps);
		[DllImport(Internal.Functions.Library)]
		private static extern GLib.Internal.NullableUtf8StringOwnedHandle gst_caps_to_string(Internal.CapsHandle caps);
	}

	public class MiniObject {
		public Internal.MiniObjectOwnedHandle Handle { get; }
		public MiniObject(Internal.MiniObjectOwnedHandle handle) {
			Handle = handle;
		}
	}

	public sealed class Sample : MiniObject {
		public Sample(Internal.SampleOwnedHandle handle) : base(handle) {}

		/// <summary>
		/// The sample's caps with a reference of their own, or null when it has none.
		/// </summary>
		public Caps GetCaps() {
			var caps = gst_sample_get_caps(Handle);
			return caps == IntPtr.Zero ? null : new Caps(RefCaps(caps));
		}

		[DllImport(Internal.Functions.Library)]
		private static extern IntPtr gst_sample_get_caps(Internal.MiniObjectOwnedHandle sample);
		[DllImport(Internal.Functions.Library, EntryPoint = "gst_mini_object_ref")]
		private static extern Internal.CapsOwnedHandle RefCaps(IntPtr caps);
	}

	public sealed class Query : MiniObject {
		public Query(Internal.MiniObjectOwnedHandle handle) : base(handle) {}
	}
}

namespace Gst.Internal {
	using System;
	using System.Runtime.InteropServices;
	using Microsoft.Win32.SafeHandles;

	public static class Functions {
		internal const string Library = "libgstreamer-1.0.so.0";

		[DllImport(Library, EntryPoint = "gst_init")]
		public static extern void Init(IntPtr argc, IntPtr argv);
		[DllImport(Library, EntryPoint = "gst_parse_launch")]
		public static extern IntPtr ParseLaunch(string description, out GLib.Internal.ErrorOwnedHandle error);
		[DllImport(Library, EntryPoint = "gst_mini_object_unref")]
		public static extern void Unref(IntPtr miniObject);
	}

	public static class URIHandler {
		[DllImport(Functions.Library, EntryPoint = "gst_uri_handler_get_protocols")]
		public static extern GLib.Internal.Utf8StringArrayUnownedHandle GetProtocols(IntPtr handler);
		[DllImport(Functions.Library, EntryPoint = "gst_uri_handler_get_uri")]
		public static extern GLib.Internal.NullableUtf8StringOwnedHandle GetUri(IntPtr handler);
		[DllImport(Functions.Library, EntryPoint = "gst_uri_handler_get_uri_type")]
		public static extern URIType GetUriType(IntPtr handler);
		[DllImport(Functions.Library, EntryPoint = "gst_uri_handler_set_uri")]
		public static extern bool SetUri(IntPtr handler, GLib.Internal.NonNullableUtf8StringOwnedHandle uri, out GLib.Internal.ErrorOwnedHandle error);
	}

	public class MiniObjectOwnedHandle : SafeHandleZeroOrMinusOneIsInvalid {
		public MiniObjectOwnedHandle() : base(true) {}
		protected override bool ReleaseHandle() {
			Functions.Unref(handle);
			return true;
		}
	}

	public class SampleOwnedHandle : MiniObjectOwnedHandle {}

	public abstract class CapsHandle : SafeHandleZeroOrMinusOneIsInvalid {
		protected CapsHandle(bool ownsHandle) : base(ownsHandle) {}
	}

	public class CapsOwnedHandle : CapsHandle {
		public CapsOwnedHandle() : base(true) {}
		protected override bool ReleaseHandle() {
			Functions.Unref(handle);
			return true;
		}
	}

	public class CapsUnownedHandle : CapsHandle {
		public CapsUnownedHandle() : base(false) {}
		public static CapsUnownedHandle NullHandle => new CapsUnownedHandle();
		protected override bool ReleaseHandle() => true;
	}
}
