// Stand-in for the GLib binding layer, which this project calls but does not hold: only the members
// that GstApp, its example and its tests use, over the native libglib-2.0.
namespace GLib {
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// A GError that a native call set, with its message.
	/// </summary>
	public class GException : Exception {
		// GError: GQuark domain, gint code, gchar *message
		public GException(Internal.ErrorOwnedHandle error) : base(Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(error.DangerousGetHandle(), 8))) {}
	}
}

namespace GLib.Internal {
	using System;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using Microsoft.Win32.SafeHandles;

	public class ErrorOwnedHandle : SafeHandleZeroOrMinusOneIsInvalid {
		public ErrorOwnedHandle() : base(true) {}
		protected override bool ReleaseHandle() {
			g_error_free(handle);
			return true;
		}
		[DllImport("libglib-2.0.so.0")]
		private static extern void g_error_free(IntPtr error);
	}

	/// <summary>
	/// A string that a native call returns for the caller to g_free.
	/// </summary>
	public class NullableUtf8StringOwnedHandle : SafeHandleZeroOrMinusOneIsInvalid {
		public NullableUtf8StringOwnedHandle() : base(true) {}
		public string? ConvertToString() => Marshal.PtrToStringUTF8(handle);
		protected override bool ReleaseHandle() {
			g_free(handle);
			return true;
		}
		[DllImport("libglib-2.0.so.0")]
		private static extern void g_free(IntPtr mem);
	}

	/// <summary>
	/// A NULL-ended string array that its native owner keeps.
	/// </summary>
	public class Utf8StringArrayUnownedHandle : SafeHandleZeroOrMinusOneIsInvalid {
		public Utf8StringArrayUnownedHandle() : base(false) {}
		public string[] ConvertToStringArray() {
			var result = new List<string>();
			for (IntPtr item; !IsInvalid && (item = Marshal.ReadIntPtr(handle, result.Count * IntPtr.Size)) != IntPtr.Zero;)
				result.Add(Marshal.PtrToStringUTF8(item)!);
			return result.ToArray();
		}
		protected override bool ReleaseHandle() => true;
	}

	/// <summary>
	/// A UTF-8 copy of a managed string, freed with the handle.
	/// </summary>
	public class NonNullableUtf8StringOwnedHandle : SafeHandleZeroOrMinusOneIsInvalid {
		private NonNullableUtf8StringOwnedHandle() : base(true) {}
		public static NonNullableUtf8StringOwnedHandle Create(string value) {
			var result = new NonNullableUtf8StringOwnedHandle();
			result.SetHandle(Marshal.StringToCoTaskMemUTF8(value));
			return result;
		}
		protected override bool ReleaseHandle() {
			Marshal.FreeCoTaskMem(handle);
			return true;
		}
	}
}
