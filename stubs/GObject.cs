// Stand-in for the GObject binding layer, which this project calls but does not hold: only the
// members that GstApp, its example and its tests use, over the native libgobject-2.0.
namespace GObject {
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Names the native handle type that a wrapper class is built on.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class HandleAttribute<T> : Attribute where T : SafeHandle {}

	/// <summary>
	/// A managed type that a native instance pointer can be surfaced as.
	/// </summary>
	public interface InstanceFactory {
		static abstract object Create(IntPtr handle, bool ownsHandle);
	}

	/// <summary>
	/// A GType.
	/// </summary>
	public readonly record struct Type(nuint Value) {
		public static explicit operator Type(nuint value) => new Type(value);
	}

	/// <summary>
	/// A construct property of a new object, by its native name.
	/// </summary>
	public sealed record ConstructArgument(string Name, object Value);

	/// <summary>
	/// A wrapped native GObject; disposing it releases the wrapper's reference.
	/// </summary>
	public class Object : IDisposable {
		public Internal.ObjectHandle Handle { get; }
		public Object(Internal.ObjectHandle handle) {
			Handle = handle;
		}
		public void Dispose() => Handle.Dispose();
	}

	/// <summary>
	/// A native property read and written through a GValue of the type T maps to.
	/// </summary>
	public sealed class Property<T, TObject> where TObject : Object {
		public string Name { get; }
		public string ManagedName { get; }
		public Property(string name, string managedName) {
			Name = name;
			ManagedName = managedName;
		}
		public unsafe T Get(TObject obj) {
			byte* buffer = stackalloc byte[Internal.Value.Size];
			var value = (IntPtr) buffer;
			Internal.Value.Init(value, typeof(T));
			Internal.Object.GetProperty(obj.Handle.DangerousGetHandle(), Name, value);
			var result = (T) Internal.Value.Get(value, typeof(T));
			Internal.Value.Unset(value);
			return result;
		}
		public unsafe void Set(TObject obj, T value) {
			byte* buffer = stackalloc byte[Internal.Value.Size];
			var native = (IntPtr) buffer;
			Internal.Value.Init(native, typeof(T));
			Internal.Value.Set(native, value);
			Internal.Object.SetProperty(obj.Handle.DangerousGetHandle(), Name, native);
			Internal.Value.Unset(native);
		}
	}

	public delegate void SignalHandler<TSender>(TSender sender, EventArgs args);
	public delegate TReturn ReturningSignalHandler<TSender, TReturn>(TSender sender, EventArgs args);
	public delegate TReturn ReturningSignalHandler<TSender, TArgs, TReturn>(TSender sender, TArgs args);

	/// <summary>
	/// The values of one emission, each a GValue pointer; Args[0] is the emitting instance.
	/// </summary>
	public class SignalArgs : EventArgs {
		public IntPtr[] Args { get; internal set; }
		protected static T Extract<T>(IntPtr value) => (T) Internal.Value.Get(value, typeof(T));
	}

	public sealed class Signal<TSender> where TSender : Object {
		public string Name { get; }
		public string ManagedName { get; }
		public Signal(string name, string managedName) {
			Name = name;
			ManagedName = managedName;
		}
		public void Connect(TSender sender, SignalHandler<TSender> handler) => Internal.Closure.Connect(sender, Name, handler, _ => {
			handler(sender, EventArgs.Empty);
			return null;
		});
		public void Disconnect(TSender sender, SignalHandler<TSender> handler) => Internal.Closure.Disconnect(sender, Name, handler);
	}

	public sealed class ReturningSignal<TSender, TReturn> where TSender : Object {
		public string Name { get; }
		public string ManagedName { get; }
		public ReturningSignal(string name, string managedName) {
			Name = name;
			ManagedName = managedName;
		}
		public void Connect(TSender sender, ReturningSignalHandler<TSender, TReturn> handler) => Internal.Closure.Connect(sender, Name, handler, _ => handler(sender, EventArgs.Empty));
		public void Disconnect(TSender sender, ReturningSignalHandler<TSender, TReturn> handler) => Internal.Closure.Disconnect(sender, Name, handler);
	}

	public sealed class ReturningSignal<TSender, TArgs, TReturn> where TSender : Object where TArgs : SignalArgs, new() {
		public string Name { get; }
		public string ManagedName { get; }
		public ReturningSignal(string name, string managedName) {
			Name = name;
			ManagedName = managedName;
		}
		public void Connect(TSender sender, ReturningSignalHandler<TSender, TArgs, TReturn> handler) => Internal.Closure.Connect(sender, Name, handler, args => handler(sender, new TArgs { Args = args }));
		public void Disconnect(TSender sender, ReturningSignalHandler<TSender, TArgs, TReturn> handler) => Internal.Closure.Disconnect(sender, Name, handler);
	}
}

namespace GObject.Internal {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using Microsoft.Win32.SafeHandles;

	public class ObjectHandle : SafeHandleZeroOrMinusOneIsInvalid {
		public ObjectHandle(IntPtr handle, bool ownsHandle) : base(ownsHandle) {
			SetHandle(handle);
		}
		protected override bool ReleaseHandle() {
			Object.Unref(handle);
			return true;
		}
	}

	public static class Object {
		internal const string Library = "libgobject-2.0.so.0";

		/// <summary>
		/// A new instance of the type, with the arguments as its construct properties.
		/// </summary>
		public static unsafe IntPtr New(nuint type, ConstructArgument[] arguments) {
			var values = (IntPtr) NativeMemory.AllocZeroed((nuint) (arguments.Length * Value.Size));
			for (var i = 0; i < arguments.Length; i++) {
				Value.Init(values + i * Value.Size, arguments[i].Value.GetType());
				Value.Set(values + i * Value.Size, arguments[i].Value);
			}
			var result = NewWithProperties(type, (uint) arguments.Length, arguments.Select(argument => argument.Name).ToArray(), values);
			for (var i = 0; i < arguments.Length; i++)
				Value.Unset(values + i * Value.Size);
			NativeMemory.Free((void*) values);
			return result;
		}
		[DllImport(Library, EntryPoint = "g_object_new_with_properties")]
		private static extern IntPtr NewWithProperties(nuint type, uint count, string[] names, IntPtr values);
		[DllImport(Library, EntryPoint = "g_object_ref_sink")]
		public static extern IntPtr RefSink(IntPtr obj);
		[DllImport(Library, EntryPoint = "g_object_unref")]
		public static extern void Unref(IntPtr obj);
		[DllImport(Library, EntryPoint = "g_object_get_property")]
		public static extern void GetProperty(IntPtr obj, string name, IntPtr value);
		[DllImport(Library, EntryPoint = "g_object_set_property")]
		public static extern void SetProperty(IntPtr obj, string name, IntPtr value);
	}

	/// <summary>
	/// Moves managed values in and out of GValues, for the types that the wrappers use.
	/// </summary>
	internal static class Value {
		public const int Size = 24;

		// The fundamental GTypes: boolean, uint, uint64 and string
		public static void Init(IntPtr value, System.Type type) => g_value_init(value,
			type == typeof(bool) ? 5 << 2 : type == typeof(uint) ? 7 << 2 : type == typeof(ulong) ? 11 << 2 : type == typeof(string) ? 16 << 2 : CapsGetType());

		public static void Set(IntPtr value, object data) {
			switch (data) {
			case bool boolean: g_value_set_boolean(value, boolean); break;
			case uint number: g_value_set_uint(value, number); break;
			case ulong number: g_value_set_uint64(value, number); break;
			case string text: g_value_set_string(value, text); break;
			case Gst.FlowReturn flow: g_value_set_enum(value, (int) flow); break;
			case Gst.Caps caps: g_value_set_boxed(value, caps.Handle.DangerousGetHandle()); break;
			case Gst.MiniObject miniObject: g_value_set_boxed(value, miniObject.Handle.DangerousGetHandle()); break;
			}
		}

		/// <summary>
		/// This stub reads back only booleans, uints, uint64s and caps, and treats every other
		/// requested type as a GstQuery boxed value. A general GValue binding also reads strings
		/// and the other fundamental types.
		/// </summary>
		public static object Get(IntPtr value, System.Type type) {
			if (type == typeof(bool))
				return g_value_get_boolean(value);
			if (type == typeof(uint))
				return g_value_get_uint(value);
			if (type == typeof(ulong))
				return g_value_get_uint64(value);
			if (type == typeof(Gst.Caps)) {
				var caps = DupCaps(value);
				return caps.IsInvalid ? null : new Gst.Caps(caps);
			}
			// Gst.Query, the one boxed type left
			var query = DupMiniObject(value);
			return query.IsInvalid ? null : new Gst.Query(query);
		}

		[DllImport(Object.Library, EntryPoint = "g_value_unset")]
		public static extern void Unset(IntPtr value);
		[DllImport(Object.Library)]
		private static extern IntPtr g_value_init(IntPtr value, nuint type);
		[DllImport("libgstreamer-1.0.so.0", EntryPoint = "gst_caps_get_type")]
		private static extern nuint CapsGetType();
		[DllImport(Object.Library)]
		private static extern void g_value_set_boolean(IntPtr value, bool data);
		[DllImport(Object.Library)]
		private static extern void g_value_set_uint(IntPtr value, uint data);
		[DllImport(Object.Library)]
		private static extern void g_value_set_uint64(IntPtr value, ulong data);
		[DllImport(Object.Library)]
		private static extern void g_value_set_string(IntPtr value, string data);
		[DllImport(Object.Library)]
		private static extern void g_value_set_enum(IntPtr value, int data);
		[DllImport(Object.Library)]
		private static extern void g_value_set_boxed(IntPtr value, IntPtr data);
		[DllImport(Object.Library)]
		private static extern bool g_value_get_boolean(IntPtr value);
		[DllImport(Object.Library)]
		private static extern uint g_value_get_uint(IntPtr value);
		[DllImport(Object.Library)]
		private static extern ulong g_value_get_uint64(IntPtr value);
		[DllImport(Object.Library, EntryPoint = "g_value_dup_boxed")]
		private static extern Gst.Internal.CapsOwnedHandle DupCaps(IntPtr value);
		[DllImport(Object.Library, EntryPoint = "g_value_dup_boxed")]
		private static extern Gst.Internal.MiniObjectOwnedHandle DupMiniObject(IntPtr value);
	}

	/// <summary>
	/// Connects managed handlers to native signals: each connection is a GClosure whose marshaller
	/// calls the handler, which stays alive until GLib finalizes the closure.
	/// </summary>
	internal static unsafe class Closure {
		private static readonly Dictionary<(IntPtr, string, Delegate), ulong> Connections = new();

		public static void Connect(GObject.Object sender, string signal, Delegate handler, Func<IntPtr[], object> call) {
			var data = GCHandle.ToIntPtr(GCHandle.Alloc(call));
			// sizeof (GClosure) is 32
			var closure = g_closure_new_simple(32, data);
			g_closure_set_marshal(closure, &Invoke);
			g_closure_add_finalize_notifier(closure, data, &Free);
			var instance = sender.Handle.DangerousGetHandle();
			var id = g_signal_connect_closure(instance, signal, closure, false);
			lock (Connections)
				Connections[(instance, signal, handler)] = id;
		}

		public static void Disconnect(GObject.Object sender, string signal, Delegate handler) {
			var instance = sender.Handle.DangerousGetHandle();
			ulong id;
			lock (Connections)
				if (!Connections.Remove((instance, signal, handler), out id))
					return;
			g_signal_handler_disconnect(instance, id);
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
		private static void Invoke(IntPtr closure, IntPtr returnValue, uint count, IntPtr values, IntPtr hint, IntPtr marshalData) {
			var args = new IntPtr[count];
			for (var i = 0; i < count; i++)
				args[i] = values + i * Value.Size;
			// GClosure.data, at offset 16, is the handle of the call
			var result = ((Func<IntPtr[], object>) GCHandle.FromIntPtr(Marshal.ReadIntPtr(closure, 16)).Target!)(args);
			if (returnValue != IntPtr.Zero)
				Value.Set(returnValue, result);
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
		private static void Free(IntPtr data, IntPtr closure) => GCHandle.FromIntPtr(data).Free();

		[DllImport(Object.Library)]
		private static extern IntPtr g_closure_new_simple(uint size, IntPtr data);
		[DllImport(Object.Library)]
		private static extern void g_closure_set_marshal(IntPtr closure, delegate* unmanaged[Cdecl]<IntPtr, IntPtr, uint, IntPtr, IntPtr, IntPtr, void> marshal);
		[DllImport(Object.Library)]
		private static extern void g_closure_add_finalize_notifier(IntPtr closure, IntPtr data, delegate* unmanaged[Cdecl]<IntPtr, IntPtr, void> notify);
		[DllImport(Object.Library)]
		private static extern ulong g_signal_connect_closure(IntPtr instance, string signal, IntPtr closure, bool after);
		[DllImport(Object.Library)]
		private static extern void g_signal_handler_disconnect(IntPtr instance, ulong id);
	}
}
