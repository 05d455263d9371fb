// Plays videotestsrc num-buffers=N into an appsink that accepts CAPS, and prints each sample's caps.
using System;
using GstApp;

// Anything other than exactly two arguments, or an N that is not an unsigned integer, prints usage
// and exits with 1.
if (args.Length != 2 || !uint.TryParse(args[1], out var count)) {
	Console.Error.WriteLine("usage: Example CAPS N");
	return 1;
}
Gst.Functions.Init();
using var pipeline = Gst.Functions.ParseLaunch($"videotestsrc num-buffers={count} ! appsink name=sink");
using var sink = pipeline.GetByName<AppSink>("sink");
// FromString gives null for text that is not caps, and the throw turns that into an error before
// the pipeline starts.
sink.SetCaps(Gst.Caps.FromString(args[0]) ?? throw new ArgumentException($"not caps: {args[0]}"));
pipeline.SetState(Gst.State.Playing);
// PullSample gives null at end of stream, which ends the loop.
for (var sample = sink.PullSample(); sample != null; sample = sink.PullSample())
	Console.WriteLine(sample.GetCaps());
Console.WriteLine($"end of stream: {sink.IsEos()}");
pipeline.SetState(Gst.State.Null);
return 0;
