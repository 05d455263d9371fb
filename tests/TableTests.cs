/*
 * Checks the native callback and class tables by writing a delegate's function pointer straight
 * into table memory at a byte offset, then reading it back through the typed getter and expecting
 * the very same delegate. Further tests cover reads after disposal, refused copies of private
 * handles, and equality by native address.
 */
using System;
using System.Runtime.InteropServices;
using GstApp.Internal;
using Xunit;

namespace GstApp.Tests {
	public class TableTests {
		/// <summary>
		/// Stores the delegate's native function pointer in the table at the given byte offset,
		/// leaving every other slot untouched.
		/// </summary>
		static void Write(SafeHandle table, int offset, Delegate function) => Marshal.WriteIntPtr(table.DangerousGetHandle(), offset, Marshal.GetFunctionPointerForDelegate(function));

		[Fact]
		public void SinkCallbacksStartEmptyAndGiveTheirFunctions() {
			var callbacks = new AppSinkCallbacks();
			Assert.Null(callbacks.Handle.GetEos());
			Assert.Null(callbacks.Handle.GetNewPreroll());
			Assert.Null(callbacks.Handle.GetNewSample());
			Assert.Null(callbacks.Handle.GetNewEvent());
			Assert.Null(callbacks.Handle.GetProposeAllocation());
			AppSinkCallbacksData.NewEventCallback newEvent = (appsink, userData) => true;
			// Only the slot at byte 24 is filled, so its getter returns this delegate and the
			// other slots still read as null.
			Write(callbacks.Handle, 24, newEvent);
			Assert.Same(newEvent, callbacks.Handle.GetNewEvent());
			Assert.Null(callbacks.Handle.GetNewSample());
		}

		[Fact]
		public void SinkClassStartsEmptyAndGivesItsFunctionsAfterTheBaseClass() {
			var sinkClass = new AppSinkClass();
			Assert.Null(sinkClass.Handle.GetEos());
			Assert.Null(sinkClass.Handle.GetTryPullObject());
			AppSinkClassData.EosCallback eos = appsink => {};
			AppSinkClassData.TryPullObjectCallback tryPullObject = (appsink, timeout) => IntPtr.Zero;
			Write(sinkClass.Handle, 792, eos);
			// Slots after the base class at byte 792 are pointer-sized, so on a 64-bit process
			// this is 792 + 7 × 8 = 848.
			Write(sinkClass.Handle, 792 + 7 * IntPtr.Size, tryPullObject);
			Assert.Same(eos, sinkClass.Handle.GetEos());
			Assert.Same(tryPullObject, sinkClass.Handle.GetTryPullObject());
			Assert.Null(sinkClass.Handle.GetNewPreroll());
			Assert.Null(sinkClass.Handle.GetPullSample());
			Assert.Null(sinkClass.Handle.GetTryPullSample());
		}

		[Fact]
		public void SourceCallbacksStartEmptyAndGiveTheirFunctions() {
			using var callbacks = AppSrcCallbacksOwnedHandle.Create();
			Assert.Null(callbacks.GetNeedData());
			Assert.Null(callbacks.GetEnoughData());
			AppSrcCallbacksData.SeekDataCallback seekData = (appsrc, offset, userData) => true;
			// Byte 16 is the slot that GetSeekData reads back.
			Write(callbacks, 16, seekData);
			Assert.Same(seekData, callbacks.GetSeekData());
		}

		[Fact]
		public void DisposedTablesThrowOnRead() {
			var callbacks = new AppSinkCallbacks();
			var sinkClass = new AppSinkClass();
			var sourceCallbacks = AppSrcCallbacksOwnedHandle.Create();
			callbacks.Handle.Dispose();
			sinkClass.Handle.Dispose();
			sourceCallbacks.Dispose();
			// Each kind of table is expected to throw InvalidOperationException once its handle is
			// disposed.
			Assert.Throws<InvalidOperationException>(() => callbacks.Handle.GetEos());
			Assert.Throws<InvalidOperationException>(() => sinkClass.Handle.GetBasesinkClass());
			Assert.Throws<InvalidOperationException>(() => sourceCallbacks.GetNeedData());
		}

		[Fact]
		public void PrivateHandlesCannotBeCopied() {
			// The test owns this buffer and frees it at the end.
			var data = Marshal.AllocHGlobal(8);
			var handle = new AppSinkPrivateOwnedHandle(data);
			Assert.Throws<NotSupportedException>(() => handle.OwnedCopy());
			Assert.Throws<NotSupportedException>(() => handle.UnownedCopy());
			Marshal.FreeHGlobal(data);
		}

		[Fact]
		public void WrappersAndHandlesAreEqualByNativeAddress() {
			var data = Marshal.AllocHGlobal(8);
			var owned = new AppSinkPrivate(new AppSinkPrivateOwnedHandle(data));
			// Separate wrappers over the same address compare equal, and owned and unowned handles
			// also match, hash code included.
			Assert.Equal(owned, new AppSinkPrivate(new AppSinkPrivateOwnedHandle(data)));
			Assert.True(owned.Handle.Equals(new AppSinkPrivateUnownedHandle(data)));
			Assert.Equal(owned.GetHashCode(), new AppSinkPrivateUnownedHandle(data).GetHashCode());
			// Each new table gets its own memory, so two fresh ones differ.
			Assert.NotEqual(new AppSinkCallbacks(), new AppSinkCallbacks());
			Assert.NotEqual(new AppSinkClass(), new AppSinkClass());
			Marshal.FreeHGlobal(data);
		}
	}
}
