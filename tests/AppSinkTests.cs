/*
 * Checks AppSink against a live GStreamer: construction, URI handling, round trips of caps and
 * properties, and pulling samples, prerolls and queued objects. Pulls come from a videotestsrc
 * pipeline that Stream builds. The constructor runs Gst.Functions.Init before each test. Native
 * reads the GType, names and event types that the wrapper does not surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GstApp.Tests {
	public class AppSinkTests {
		const string Rgb = "video/x-raw, format=(string)RGB, width=(int)64, height=(int)48";

		public AppSinkTests() {
			Gst.Functions.Init();
		}

		[Fact]
		public void MakesAppSinksNewAndFromPipelines() {
			using var plain = new AppSink();
			using var named = new AppSink(new GObject.ConstructArgument("name", "named"));
			using var stream = new Stream(1);
			// A bare AppSink and a child found in a parsed pipeline must both carry the native
			// appsink GType. A name given as a construct property must reach the element.
			Assert.Equal(AppSink.GetGType(), Native.TypeOf(plain));
			Assert.Equal("named", Native.gst_object_get_name(named.Handle.DangerousGetHandle()));
			Assert.Equal(AppSink.GetGType(), Native.TypeOf(stream.Sink));
			Assert.Equal("sink", Native.gst_object_get_name(stream.Sink.Handle.DangerousGetHandle()));
		}

		[Fact]
		public void HandlesAppSinkUris() {
			using var sink = new AppSink();
			Assert.Equal(new[] { "appsink" }, sink.GetProtocols());
			Assert.Equal(Gst.URIType.Sink, sink.GetUriType());
			Assert.True(sink.SetUri("appsink://x"));
			Assert.Null(sink.GetUri());
		}

		[Fact]
		public void SetUriWithAnotherSchemeThrowsGStreamersMessage() {
			using var sink = new AppSink();
			var error = Assert.Throws<GLib.GException>(() => sink.SetUri("file:///x"));
			// The GError's own message text becomes the exception message.
			Assert.Equal("URI scheme 'file' not supported", error.Message);
		}

		[Fact]
		public void SetCapsReadsBackAndNullClears() {
			using var sink = new AppSink();
			sink.SetCaps(Gst.Caps.FromString(Rgb));
			Assert.Equal(Rgb, sink.GetCaps().ToString());
			sink.SetCaps(null);
			Assert.Null(sink.GetCaps());
		}

		[Fact]
		public void SettingsReachTheElement() {
			using var sink = new AppSink();
			sink.SetDrop(true);
			sink.SetEmitSignals(true);
			sink.SetMaxBuffers(7);
			sink.SetWaitOnEos(false);
			sink.SetBufferListSupport(true);
			// Each setter is checked through its raw property definition, and each property setter
			// through its getter. This ties both paths to the same native property.
			Assert.True(AppSink.DropPropertyDefinition.Get(sink));
			Assert.True(AppSink.EmitSignalsPropertyDefinition.Get(sink));
			Assert.Equal(7u, AppSink.MaxBuffersPropertyDefinition.Get(sink));
			Assert.False(AppSink.WaitOnEosPropertyDefinition.Get(sink));
			Assert.True(sink.GetBufferListSupport());
			sink.Drop = false;
			sink.EmitSignals = false;
			sink.MaxBuffers = 3;
			sink.WaitOnEos = true;
			Assert.False(sink.GetDrop());
			Assert.False(sink.GetEmitSignals());
			Assert.Equal(3u, sink.GetMaxBuffers());
			Assert.True(sink.GetWaitOnEos());
		}

		[Fact]
		public void PullPrerollOncePaused() {
			using var stream = new Stream(3);
			stream.Pipeline.SetState(Gst.State.Paused);
			// Pausing is enough for the sink to preroll on the first of the three buffers.
			Assert.NotNull(stream.Sink.PullPreroll());
		}

		[Fact]
		public void PullSampleGivesEachSampleWithTheCapsThenEos() {
			using var stream = new Stream(3);
			stream.Sink.SetCaps(Gst.Caps.FromString(Rgb));
			stream.Pipeline.SetState(Gst.State.Playing);
			for (var i = 0; i < 3; i++)
				Assert.StartsWith(Rgb, stream.Sink.PullSample().GetCaps().ToString());
			// With num-buffers=3, a fourth pull gives null at end of stream instead of blocking.
			Assert.Null(stream.Sink.PullSample());
			Assert.True(stream.Sink.IsEos());
			Assert.True(stream.Sink.Eos);
		}

		[Fact]
		public void PullObjectGivesEventsAndSamplesInOrder() {
			using var stream = new Stream(2);
			stream.Pipeline.SetState(Gst.State.Playing);
			var objects = new List<string>();
			for (var obj = stream.Sink.PullObject(); obj != null; obj = stream.Sink.PullObject())
				objects.Add(Native.Describe(obj));
			// appsink queues the caps once more itself, from setcaps
			Assert.Equal(new[] { "stream-start", "caps", "segment", "sample" }, objects.Where((obj, i) => i == 0 || obj != objects[i - 1]));
			// The Where above drops each name equal to the one before it. For example,
			// stream-start, caps, caps, segment, sample, sample collapses to the four steps. This
			// count then shows that both buffers arrived as samples.
			Assert.Equal(2, objects.Count(obj => obj == "sample"));
		}

		[Fact]
		public void TryPullsGiveNullWhenNothingComes() {
			using var stream = new Stream(3);
			// The pipeline is never started, so each try-pull waits out Short (200_000_000 ns, 0.2
			// s) and gives null.
			Assert.Null(stream.Sink.TryPullSample(Native.Short));
			Assert.Null(stream.Sink.TryPullPreroll(Native.Short));
			Assert.Null(stream.Sink.TryPullObject(Native.Short));
		}
	}
}
