/*
 * Runs the built program through Engine, one process per desktop script, and checks its events,
 * the stub sink writer's listing, the timing file and the log. Each test gives Engine a desktop
 * text of monitors, windows, waits and mouse moves or clicks, sends JSON commands, and reads
 * events with Next, which hands each event out once and in order. Files are read only after Exit,
 * once the program has finalized. Disposing each Engine kills a process that is still running and
 * deletes its folder.
 */
using System.Diagnostics;
using System.Text.Json;

namespace PririRio.Capture.Tests;

/// <summary>
/// The engine's jobs, each through the built program as a desktop app drives it. The tests of this
/// class run one after another, so timed ones share the machine with nothing else of theirs.
/// </summary>
public class EngineTests
{
    /// <summary>
    /// Two displays side by side: 1920x1080 at the origin and 2560x1440 starting at x 1920, which
    /// are the bounds the tests below get back.
    /// </summary>
    const string TwoMonitors = "monitor 0 0 1920 1080\nmonitor 1920 0 2560 1440\n";

    static string Bounds(JsonElement ready) => ready.GetProperty("bounds").GetRawText();
    /// <summary>
    /// Captured size first, then encoded size.
    /// </summary>
    static (int, int, int, int) Sizes(JsonElement ready) => (ready.GetProperty("sourceWidth").GetInt32(),
        ready.GetProperty("sourceHeight").GetInt32(), ready.GetProperty("width").GetInt32(), ready.GetProperty("height").GetInt32());
    static double Number(JsonElement message, string name) => message.GetProperty(name).GetDouble();

    [Fact]
    public void RecordsTheDisplayThatScreenRectOverlapsMost()
    {
        using var engine = new Engine(TwoMonitors);
        // The rect covers exactly the second display, and 1080 is asked for as the encoded height.
        var ready = engine.Start("""
            "screenRect":{"x":1920,"y":0,"width":2560,"height":1440},"height":1080,"fps":30
            """);
        // 2560x1440 scaled to height 1080 keeps 16:9 and gives a width of 1920.
        Assert.Equal((2560, 1440, 1920, 1080), Sizes(ready));
        Assert.Equal("""{"x":1920,"y":0,"width":2560,"height":1440}""", Bounds(ready));
        Assert.True(ready.GetProperty("clicks").GetBoolean());
        engine.Next("firstFrame");
        // Waiting for the first stats event, with t between 5 and 6, makes the recording run for
        // about five seconds before stop.
        Assert.InRange(Number(engine.Next("stats"), "t"), 5, 6);
        engine.Send("""{"command":"stop"}""");
        engine.Next("stopped");
        Assert.Equal(0, engine.Exit(closeInput: false));

        var listing = engine.Listing;
        // 12441600 equals 1920 × 1080 × 30 × 0.2, and 15 is half of 30; the stub's Describe prints
        // the packed rate as 30/1 and the size as 1920x1080.
        Assert.Equal("output subtype H264 size 1920x1080 rate 30/1 bitrate 12441600 keyframe-spacing 15 profile 100", listing[1]);
        Assert.StartsWith("input subtype ARGB32 size 2560x1440 ", listing[2]);
        int samples = listing.Count(line => line.StartsWith("sample time "));
        // At 30 fps, about 4 to 6.7 seconds of frames; the range leaves room for scheduling.
        Assert.InRange(samples, 120, 200);
        Assert.Equal($"finalized {samples} samples", listing[^1]);
        var timing = engine.Timing;
        // The timing file holds one double per written sample, and the times must rise strictly.
        Assert.Equal(samples, timing.Length);
        Assert.All(timing.Zip(timing.Skip(1)), pair => Assert.True(pair.First < pair.Second));
        foreach (var line in new[] { "start fps=30", "capture 2560x1440 -> encode 1920x1080", "encoder: ", "stop requested", "finalized" })
            Assert.Contains(line, engine.Log);
    }

    [Fact]
    public void PauseLeavesThePausedSpanOutOfFramesAndEvents()
    {
        // The first move comes while paused, the second after the resume.
        using var engine = new Engine(TwoMonitors + "wait 1800\nmove 960 540\nwait 2200\nmove 960 540\n");
        Assert.Equal("""{"x":0,"y":0,"width":1920,"height":1080}""", Bounds(engine.Start()));
        var wall = Stopwatch.StartNew();
        Thread.Sleep(1000);
        engine.Send("""{"command":"pause"}""");
        Thread.Sleep(2000);
        engine.Send("""{"command":"resume"}""");
        Thread.Sleep(1500);
        engine.Send("""{"command":"stop"}""");
        engine.Next("stopped");
        Assert.Equal(0, engine.Exit(closeInput: false));

        // The run takes about 4.5 seconds of wall time, while the last frame time stays near 2.5,
        // so about 2 seconds, the paused span, are missing from the timeline.
        Assert.InRange(wall.Elapsed.TotalSeconds - engine.Timing[^1], 1.7, 2.5);
        // Only one move counts: the one during the pause gives no event.
        var move = Assert.Single(engine.Seen, message => message.GetProperty("event").GetString() == "move");
        // The second move comes about 4.0 seconds into the script; minus the 2-second pause, its t
        // is about 2.0.
        Assert.InRange(Number(move, "t"), 1.5, 2.3);
    }

    [Fact]
    public void EndOfInputStops()
    {
        using var engine = new Engine(TwoMonitors);
        engine.Start();
        engine.Next("firstFrame");
        Assert.Equal(0, engine.Exit());
        engine.Next("stopped");
        Assert.StartsWith("finalized ", engine.Listing[^1]);
    }

    [Fact]
    public void CommandErrorsEndWithExitCodeOne()
    {
        using (var engine = new Engine(TwoMonitors))
        {
            // A line that is not JSON must give no error event, since the first error seen has to
            // be the one about the missing file.
            engine.Send("not json");
            engine.Send("""{"command":"start","fps":30}""");
            Assert.Equal("file is required", engine.Next("error").GetProperty("message").GetString());
            Assert.Equal(1, engine.Exit(closeInput: false));
        }
        using (var engine = new Engine(TwoMonitors))
        {
            // Next still works after exit, as the reader thread has already queued every event.
            Assert.Equal(1, engine.Exit());
            Assert.Equal("No valid frames were captured", engine.Next("error").GetProperty("message").GetString());
        }
    }

    [Fact]
    public void SizesAreEvenClampedAndCapped()
    {
        // The first display is 1367x769, so an empty request gives 1366x768, rounded down to even.
        // Height 100 becomes 360, with width 640 for the same aspect. Height 4000 stops at the
        // source size. Height 2000 on 5120x1440 is capped to width 4096, and 4096 × 1440 / 5120
        // gives 1152.
        foreach (var (members, sizes) in new[]
        {
            ("", (1366, 768, 1366, 768)),
            ("\"height\":100", (1366, 768, 640, 360)),
            ("\"height\":4000", (1366, 768, 1366, 768)),
            ("\"height\":2000,\"screenRect\":{\"x\":1367,\"y\":0,\"width\":5120,\"height\":1440}", (5120, 1440, 4096, 1152)),
        })
        {
            using var engine = new Engine("monitor 0 0 1367 769\nmonitor 1367 0 5120 1440\n");
            Assert.Equal(sizes, Sizes(engine.Start(members)));
        }
    }

    [Fact]
    public void RecordsAWindowUntilItCloses()
    {
        // The window moves to 300,200 after 1.5 s, and the close at the end is what stops the
        // recording, with no stop command.
        using (var engine = new Engine("monitor 0 0 1920 1080\nwindow 4660 100 100 800 600\n"
            + "wait 1500\nwindow 4660 300 200 800 600\nwait 500\nmove 700 500\nwait 1000\nclose 4660\n"))
        {
            var ready = engine.Start("\"windowId\":4660");
            Assert.Equal("""{"x":100,"y":100,"width":800,"height":600}""", Bounds(ready));
            Assert.Equal((800, 600, 800, 600), Sizes(ready));
            // The move lands in the middle of the window only where it has moved to.
            var move = engine.Next("move");
            // 700,500 is the middle of the moved 800x600 window: 300 + 400 and 200 + 300.
            Assert.Equal((0.5, 0.5), (Number(move, "x"), Number(move, "y")));
            engine.Next("stopped");
            Assert.Equal(0, engine.Exit(closeInput: false));
            Assert.StartsWith("finalized ", engine.Listing[^1]);
        }
        // With no window 4660 on the desktop, the start falls back to the first display.
        using (var engine = new Engine("monitor 0 0 1920 1080\n"))
            Assert.Equal("""{"x":0,"y":0,"width":1920,"height":1080}""", Bounds(engine.Start("\"windowId\":4660")));
    }

    [Fact]
    public void MouseEventsCarryTheCursor()
    {
        using var engine = new Engine("monitor 0 0 1920 1080\n"
            + "wait 800\nmove 960 540\nwait 50\nleft 480 270\nwait 50\nright 1440 810\nwait 50\nmove 2500 500\n");
        engine.Start();
        var move = engine.Next("move");
        Assert.Equal((0.5, 0.5), (Number(move, "x"), Number(move, "y")));
        var cursor = move.GetProperty("cursor");
        string id = cursor.GetProperty("id").GetString()!;
        Assert.Equal(id, move.GetProperty("cursorId").GetString());
        Assert.Equal((0d, 0d), (Number(cursor, "hotX"), Number(cursor, "hotY")));
        string url = cursor.GetProperty("url").GetString()!;
        Assert.StartsWith("data:image/png;base64,", url);
        // The cursor image is a 16x16 PNG whose pixels are opaque on and below the diagonal and
        // clear elsewhere.
        var (width, height, rgba) = Engine.DecodePng(Convert.FromBase64String(url["data:image/png;base64,".Length..]));
        Assert.Equal((16, 16), (width, height));
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
                Assert.Equal(x <= y ? 255 : 0, rgba[(y * 16 + x) * 4 + 3]);

        // 480,270 and 1440,810 are a quarter and three quarters of 1920x1080, for the left (1) and
        // right (2) buttons.
        foreach (var (button, at) in new[] { (1, 0.25), (2, 0.75) })
        {
            var click = engine.Next("click");
            Assert.Equal((button, at, at), (click.GetProperty("button").GetInt32(), Number(click, "x"), Number(click, "y")));
            Assert.Equal(id, click.GetProperty("cursorId").GetString());
            // Clicks carry only the cursor id, as the image came with the move.
            Assert.False(click.TryGetProperty("cursor", out _));
        }
        // Leaves time for the last scripted move, at x 2500, beyond the display's width.
        Thread.Sleep(300);
        Assert.Equal(0, engine.Exit());
        engine.Next("stopped");
        // Three events in all, so the move beyond the display gave none.
        Assert.Equal(3, engine.Seen.Count(message => message.GetProperty("event").GetString() is "move" or "click"));
    }
}
