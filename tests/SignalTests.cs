/*
 * Checks the AppSink properties and signals that reach managed code through closures. It covers
 * property round trips and handlers for new-preroll, new-sample, eos and new-serialized-event
 * during playback. It also emits action signals natively with g_signal_emit_by_name and checks
 * that a removed handler stops running. Handlers update counters with Interlocked, and the test
 * thread waits on an event for at most five seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace GstApp.Tests {
	public class SignalTests {
		const string Rgb = "video/x-raw, format=(string)RGB, width=(int)64, height=(int)48";

		[Fact]
		public void BufferListAndCapsPropertiesReadBack() {
			Gst.Functions.Init();
			using var sink = new AppSink();
			sink.BufferList = true;
			Assert.True(sink.BufferList);
			Assert.True(sink.GetBufferListSupport());
			Assert.Null(sink.Caps);
			sink.Caps = Gst.Caps.FromString(Rgb);
			Assert.Equal(Rgb, sink.Caps.ToString());
			Assert.Equal(Rgb, sink.GetCaps().ToString());
			sink.Caps = null;
			Assert.Null(sink.GetCaps());
		}

		[Fact]
		public void NewPrerollAndNewSampleFireForEachSample() {
			using var stream = new Stream(3);
			var prerolls = 0;
			var samples = new List<Gst.Sample>();
			using var done = new ManualResetEventSlim();
			// The new-preroll and new-sample handlers only fire with emit-signals on, so this is
			// set before Playing.
			stream.Sink.EmitSignals = true;
			stream.Sink.OnNewPreroll += (sink, args) => {
				Interlocked.Increment(ref prerolls);
				return Gst.FlowReturn.Ok;
			};
			stream.Sink.OnNewSample += (sink, args) => {
				// Pulling inside the handler takes the sample the signal announced. The third
				// sample sets done, matching num-buffers=3.
				samples.Add(sink.PullSample());
				if (samples.Count == 3)
					done.Set();
				return Gst.FlowReturn.Ok;
			};
			stream.Pipeline.SetState(Gst.State.Playing);
			Assert.True(done.Wait(5000));
			// Preroll happens once, on the first buffer, so three samples give a single
			// new-preroll.
			Assert.Equal(1, prerolls);
			Assert.All(samples, Assert.NotNull);
		}

		[Fact]
		public void NewSampleReturningErrorStopsTheStream() {
			using var stream = new Stream(3);
			var samples = 0;
			stream.Sink.EmitSignals = true;
			stream.Sink.OnNewSample += (sink, args) => {
				Interlocked.Increment(ref samples);
				return Gst.FlowReturn.Error;
			};
			stream.Pipeline.SetState(Gst.State.Playing);
			// Long (2 s) leaves time for the one sample that came before the error. Short (0.2 s)
			// then finds nothing more.
			Assert.NotNull(stream.Sink.TryPullSample(Native.Long));
			Assert.Null(stream.Sink.TryPullSample(Native.Short));
			// One of the three samples came: the source stopped on the error, then sent end of stream
			Assert.Equal(1, samples);
		}

		[Fact]
		public void EosFiresOnceAndSerializedEventsFire() {
			using var stream = new Stream(2);
			var eos = 0;
			var fired = 0;
			using var done = new ManualResetEventSlim();
			stream.Sink.EmitSignals = true;
			stream.Sink.OnEos += (sink, args) => {
				Interlocked.Increment(ref eos);
				done.Set();
			};
			// Not handled: the event stays queued for PullObject
			stream.Sink.OnNewSerializedEvent += (sink, args) => {
				Interlocked.Increment(ref fired);
				return false;
			};
			stream.Pipeline.SetState(Gst.State.Playing);
			var events = new List<string>();
			for (var obj = stream.Sink.PullObject(); obj != null; obj = stream.Sink.PullObject())
				if (Native.Describe(obj) != "sample")
					events.Add(Native.Describe(obj));
			Assert.True(done.Wait(5000));
			stream.Pipeline.SetState(Gst.State.Null);
			Assert.Equal(1, eos);
			// Once for each event that came downstream; appsink queues the caps once more itself
			Assert.Equal(3, fired);
			// Distinct drops the repeated caps event that appsink queues itself, as well as any
			// repeats.
			Assert.Equal(new[] { "stream-start", "caps", "segment" }, events.Distinct());
		}

		[Fact]
		public void ActionSignalsRunTheirHandlers() {
			using var stream = new Stream(1);
			var pulled = false;
			var timeout = 0ul;
			stream.Sink.OnPullSample += (sink, args) => {
				pulled = true;
				// Null matches no case in Value.Set, so the return GValue is left to the element's
				// own handler. That handler still pulls the single buffer, which is why sample is
				// non-zero below.
				return null;
			};
			stream.Sink.OnTryPullSample += (sink, args) => {
				// The timeout given to g_signal_emit_by_name arrives through the signal args. The
				// emission returns null because the only buffer was already pulled.
				timeout = args.Timeout;
				return null;
			};
			stream.Pipeline.SetState(Gst.State.Playing);
			var instance = stream.Sink.Handle.DangerousGetHandle();
			Native.g_signal_emit_by_name(instance, "pull-sample", out var sample);
			Native.g_signal_emit_by_name(instance, "try-pull-sample", 12345ul, out var none);
			Assert.True(pulled);
			Assert.NotEqual(IntPtr.Zero, sample);
			Assert.Equal(12345ul, timeout);
			Assert.Equal(IntPtr.Zero, none);
		}

		[Fact]
		public void DisconnectedHandlersNoLongerRun() {
			using var stream = new Stream(1);
			var runs = 0;
			// A named delegate lets the same instance reach -=. Disconnect finds the connection by
			// instance, signal and handler, so a fresh lambda would match nothing and leave this
			// one connected.
			GObject.ReturningSignalHandler<AppSink, AppSink.TryPullSampleSignalArgs, Gst.Sample> handler = (sink, args) => {
				runs++;
				return null;
			};
			var instance = stream.Sink.Handle.DangerousGetHandle();
			stream.Sink.OnTryPullSample += handler;
			Native.g_signal_emit_by_name(instance, "try-pull-sample", 1ul, out _);
			stream.Sink.OnTryPullSample -= handler;
			Native.g_signal_emit_by_name(instance, "try-pull-sample", 1ul, out _);
			Assert.Equal(1, runs);
		}
	}
}
