/*
 * Records one monitor or window with Windows.Graphics.Capture and encodes it to a file. It is
 * driven by one JSON command per line on stdin and reports JSON events one per line on stdout.
 * Main runs a stdin thread that dispatches commands to a Recorder and blocks until the Recorder
 * raises Finished or start fails. The Recorder copies each captured frame into a texture shared
 * between a capture device and an encoder device. A writer thread, ticking at the output frame
 * rate, copies that texture into a ring and hands it to Encoder with a timestamp from a clock that
 * excludes pauses. Start must come first; the first Stop ends capture, writes a final frame,
 * finishes the encoder with a time limit and raises Finished once.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using WinRT;

namespace PririRio.Capture;

static class Program
{
    [STAThread]
    static int Main()
    {
        // Per-monitor awareness is set before any monitor or window rectangle is read, so those
        // rectangles come back in physical pixels; a failure is ignored.
        try { Native.SetProcessDpiAwarenessContext(Native.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2); } catch {}
        Tuning.Apply();
        var capture = new Recorder();
        var done = new ManualResetEventSlim(false);
        // The exit code is stored before Set so that Main, once released, returns it.
        capture.Finished += code => { Environment.ExitCode = code; done.Set(); };
        new Thread(() =>
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                JsonElement message;
                // A line that is not valid JSON is skipped. Clone detaches the element from its
                // parsed document so it stays usable afterwards.
                try { message = JsonDocument.Parse(line).RootElement.Clone(); } catch { continue; }
                string command = Protocol.Str(message, "command") ?? "";
                try
                {
                    // Unknown commands are ignored. "stop" leaves the loop so the trailing Stop
                    // call below is not reached.
                    if (command == "start") capture.Start(message);
                    else if (command == "pause") capture.Pause(true);
                    else if (command == "resume") capture.Pause(false);
                    else if (command == "preview") capture.PreviewEnabled = Protocol.Bool(message, "enabled", true);
                    else if (command == "stop") { capture.Stop(); return; }
                }
                catch (Exception exception)
                {
                    Protocol.Error(exception.Message);
                    // A failed start ends the process with code 1 here, because Finished is only
                    // raised from Stop.
                    if (command == "start") { Environment.ExitCode = 1; done.Set(); return; }
                }
            }
            // End of input, for example the parent closing the pipe, is treated as a stop request.
            capture.Stop();
        })
        { IsBackground = true, Name = "stdin" }.Start();
        // The stdin thread is a background thread, so this wait is what keeps the process alive.
        done.Wait();
        return Environment.ExitCode;
    }
}

static class Tuning
{
    [StructLayout(LayoutKind.Sequential)]
    struct PowerThrottlingState { public uint Version; public uint ControlMask; public uint StateMask; }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetProcessInformation(IntPtr process, int informationClass, ref PowerThrottlingState information, int size);

    [DllImport("kernel32.dll")]
    static extern IntPtr GetCurrentProcess();

    [DllImport("winmm.dll")]
    static extern uint timeBeginPeriod(uint period);

    public static void Apply()
    {
        // With a 1 ms timer resolution, the writer thread's timed waits can land close to each
        // frame boundary; at 60 fps a frame is about 16.7 ms.
        try { timeBeginPeriod(1); } catch {}
        try
        {
            // Requested in both execution and ignore-timer-resolution power
            // requests so scheduler resolution is never power-throttled.
            var state = new PowerThrottlingState { Version = 1, ControlMask = 4 | 1, StateMask = 0 };
            // If the combined control mask is rejected, the call is retried with the single flag;
            // a failure of the retry is ignored.
            if (!SetProcessInformation(GetCurrentProcess(), 4, ref state, Marshal.SizeOf<PowerThrottlingState>()))
            {
                state.ControlMask = 1;
                SetProcessInformation(GetCurrentProcess(), 4, ref state, Marshal.SizeOf<PowerThrottlingState>());
            }
        }
        catch {}
        try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal; }
        catch {}
    }
}

static class Protocol
{
    /// <summary>
    /// Writers on the capture, writer and stdin threads share one stream; the lock keeps each JSON
    /// line whole.
    /// </summary>
    static readonly object Gate = new();
    static readonly Stream Out = Console.OpenStandardOutput();

    public static void Emit(Dictionary<string, object?> message)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        // Each event is UTF-8 JSON followed by a newline and is flushed at once, so a line-reading
        // consumer sees it immediately.
        lock (Gate) { Out.Write(bytes); Out.WriteByte((byte)'\n'); Out.Flush(); }
    }

    public static void Error(string message) => Emit(new() { ["event"] = "error", ["message"] = message });

    /// <summary>
    /// A missing property or one of the wrong JSON kind yields the fallback; for example "fps":"30"
    /// given as a string yields the caller's default.
    /// </summary>
    public static double Num(JsonElement spec, string name, double fallback) =>
        spec.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : fallback;
    public static string? Str(JsonElement spec, string name) =>
        spec.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    public static bool Bool(JsonElement spec, string name, bool fallback) =>
        spec.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : fallback;
}

sealed class Recorder
{
    /// <summary>
    /// gate guards the frame handoff (latest, dirty, haveFrame, latestTime, ringIndex) and the
    /// stopping flag; clockLock guards only the pause accounting.
    /// </summary>
    readonly object gate = new();
    readonly object clockLock = new();
    readonly Stopwatch clock = new();
    /// <summary>
    /// pausedAt is -1 while running; otherwise it holds the clock seconds at which the current
    /// pause began.
    /// </summary>
    double pausedTotal, pausedAt = -1d;
    volatile bool paused, stopping;
    nint window = IntPtr.Zero;
    public volatile bool PreviewEnabled = true;
    public static StreamWriter? Log;
    static readonly object logLock = new();
    public Native.RECT Region;
    ID3D11Device? device;        // capture side
    ID3D11DeviceContext? context;
    ID3D11Device? encDevice;     // encoder side — dedicated, never touched by capture threads
    ID3D11DeviceContext? encContext;
    ID3D11Texture2D? encShared;  // opened on encDevice from the capture shared handle
    ID3D11Query? captureDone, encodeCopyDone;
    Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice? winrtDevice;
    Windows.Graphics.Capture.GraphicsCaptureItem? item;
    Windows.Graphics.Capture.Direct3D11CaptureFramePool? pool;
    Windows.Graphics.Capture.GraphicsCaptureSession? session;
    /// <summary>
    /// Written on the capture device under gate; the encoder device reads the same memory through
    /// encShared.
    /// </summary>
    ID3D11Texture2D? latest;       // capture side, shared
    /// <summary>
    /// Consecutive frames handed to the encoder use different textures, and each one is reused only
    /// every eighth write.
    /// </summary>
    ID3D11Texture2D[]? ring;       // encoder side
    int ringIndex;
    Encoder? encoder;
    Input? input;
    int fps = 30, srcW, srcH, written;
    double firstTime = -1d, lastPts = -1d, writeSeconds, lastStats;
    /// <summary>
    /// dirty means a capture arrived since the last encode; haveFrame means at least one capture
    /// has ever arrived.
    /// </summary>
    bool dirty, haveFrame;
    double latestTime;
    int dropped;
    FileStream? timing;
    readonly List<byte> timingBuffer = new(256);
    readonly ManualResetEventSlim stopRequested = new(false);
    Thread? writerThread;
    bool finished;

    public event Action<int>? Finished;
    public bool IsPaused => paused;
    public bool IsStopping => stopping;

    public double Elapsed()
    {
        // While paused the value is frozen at pausedAt. Example: clock at 10 s with 3 s paused
        // gives 7 s; paused at 8 s with 3 s paused before gives 5 s until resume.
        lock (clockLock) return Math.Max(0, (pausedAt < 0 ? clock.Elapsed.TotalSeconds : pausedAt) - pausedTotal);
    }

    public static void Note(string text)
    {
        // Logging failures are swallowed so they cannot break capture; when the log file could not
        // be opened Log is null and nothing is written.
        try { lock (logLock) { Log?.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text); Log?.Flush(); } }
        catch {}
    }

    public void Start(JsonElement spec)
    {
        // The frame rate is truncated and clamped: 75 becomes 60 and 29.97 becomes 29.
        fps = (int)Math.Clamp(Protocol.Num(spec, "fps", 30d), 10, 60);
        string file = Protocol.Str(spec, "file") ?? throw new ArgumentException("file is required");
        int requested = (int)Protocol.Num(spec, "height", 0);
        try
        {
            Log = new StreamWriter(Path.ChangeExtension(file, ".engine.log"), false) { AutoFlush = true };
        }
        catch {}
        Note($"start fps={fps} requestedHeight={requested} os={Environment.OSVersion}");
        D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out device, out context).CheckError();
        // The capture context is used from free-threaded frame callbacks, so multithread
        // protection is enabled on it; the encoder context is likewise used by both the writer
        // thread and Stop.
        using (var mt = context!.QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);
        D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out encDevice, out encContext).CheckError();
        using (var mt = encContext!.QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);
        using (var dxgiDevice = device!.QueryInterface<IDXGIDevice>())
        {
            // The WinRT device wraps the capture device, so the frame pool delivers textures on
            // that device and OnFrame can copy them without crossing devices.
            Marshal.ThrowExceptionForHR(Native.CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out IntPtr winrtPtr));
            winrtDevice = WinRT.MarshalInterface<Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(winrtPtr);
            Marshal.Release(winrtPtr);
        }

        Native.IGraphicsCaptureItemInterop interop = Windows.Graphics.Capture.GraphicsCaptureItem.As<Native.IGraphicsCaptureItemInterop>();
        var iid = Native.GraphicsCaptureItemIid;
        // A positive windowId that still names a live window selects window capture; 0 or a stale
        // handle falls back to monitor capture.
        if (Protocol.Num(spec, "windowId", 0) is var windowTarget && windowTarget > 0
            && Native.IsWindow(new IntPtr((long)windowTarget)))
        {
            window = new IntPtr((long)windowTarget);
            IntPtr p = interop.CreateForWindow(window, ref iid);
            // For window capture Region starts from the DWM frame bounds; for monitor capture
            // FindMonitor fills it with the monitor rectangle.
            UpdateWindowRegion();
            item = Windows.Graphics.Capture.GraphicsCaptureItem.FromAbi(p);
            Marshal.Release(p);
        }
        else
        {
            IntPtr monitor = FindMonitor(spec, out Region);
            IntPtr p = interop.CreateForMonitor(monitor, ref iid);
            item = Windows.Graphics.Capture.GraphicsCaptureItem.FromAbi(p);
            Marshal.Release(p);
        }

        // Source sizes are rounded down to even numbers with a minimum of 2, so a 1367x769 item
        // becomes 1366x768.
        srcW = Math.Max(2, item.Size.Width / 2 * 2);
        srcH = Math.Max(2, item.Size.Height / 2 * 2);
        // The requested height is clamped to 360–2160 and never upscales; the longest side is then
        // capped at 4096. Example: a 2560x1440 source with height 1080 gives a scale of 0.75, so
        // the output is 1920x1080.
        double scale = requested > 0 ? Math.Min(1d, (double)Math.Clamp(requested, 360, 2160) / srcH) : 1d;
        scale = Math.Min(scale, 4096d / Math.Max(srcW, srcH));
        int outW = Math.Max(2, (int)(srcW * scale) / 2 * 2), outH = Math.Max(2, (int)(srcH * scale) / 2 * 2);
        // The bitrate is 0.2 bits per pixel per frame, clamped to 12–96 Mbps; 1920x1080 at 30 fps
        // gives 12,441,600. The GOP is half a second, so 15 frames at 30 fps.
        int bitrate = (int)Math.Max(12_000_000, Math.Min(96_000_000, (double)outW * outH * fps * 0.2));
        int gop = Math.Max(1, fps / 2);
        // If the encoder rejects a scaled size, it is retried at source size; at source size the
        // exception propagates and start fails.
        try { encoder = new Encoder(file, encDevice!, srcW, srcH, outW, outH, fps, bitrate, gop); }
        catch when (outW != srcW) { outW = srcW; outH = srcH; encoder = new Encoder(file, encDevice!, srcW, srcH, outW, outH, fps, bitrate, gop); }
        Note($"capture {srcW}x{srcH} -> encode {outW}x{outH} bitrate={bitrate} gop={gop} encoder={encoder.Name}");

        // desc is used for the unshared ring textures on the encoder device; sharedDesc is used
        // for latest, which is opened on the encoder device through its shared handle.
        var desc = new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)srcW, (uint)srcH, 1, 1,
            BindFlags.ShaderResource | BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None);
        var sharedDesc = new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)srcW, (uint)srcH, 1, 1,
            BindFlags.ShaderResource | BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.Shared);
        latest = device.CreateTexture2D(sharedDesc);
        using (var resource = latest.QueryInterface<IDXGIResource>())
            encShared = encDevice!.OpenSharedResource<ID3D11Texture2D>(resource.SharedHandle);
        captureDone = device.CreateQuery(new QueryDescription(QueryType.Event));
        encodeCopyDone = encDevice!.CreateQuery(new QueryDescription(QueryType.Event));
        ring = new ID3D11Texture2D[8];
        for (int i = 0; i < ring.Length; i++) ring[i] = encDevice.CreateTexture2D(desc);
        Note("devices ready (separate capture and encoder devices)");
        string timingPath = Path.ChangeExtension(file, ".timing");
        timing = new FileStream(timingPath, FileMode.Create, FileAccess.Write, FileShare.Read);

        // The clock starts just before Input.Start, and Input's result is reported as "clicks" in
        // the ready event.
        input = new Input(this);
        clock.Start();
        bool clicks = input.Start();

        // The free-threaded pool with three buffers at the initial item size raises FrameArrived
        // on a pool thread rather than a dispatcher.
        pool = Windows.Graphics.Capture.Direct3D11CaptureFramePool.CreateFreeThreaded(
            winrtDevice, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 3, item.Size);
        pool.FrameArrived += OnFrame;
        session = pool.CreateCaptureSession(item);
        try { session.IsCursorCaptureEnabled = false; } catch {}
        try
        { if (Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(
              "Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired")) session.IsBorderRequired = false; }
        catch {}
        // When the captured item closes, for example its window is destroyed, recording stops.
        item.Closed += (_, __) => Stop();
        session.StartCapture();

        writerThread = new Thread(WriterLoop) { IsBackground = true, Name = "encoder", Priority = ThreadPriority.AboveNormal };
        writerThread.Start();

        double backingScale = Protocol.Num(spec, "backingScale", 1d);
        // startedAtMs moves the wall clock back by Elapsed, so a consumer can map frame times in
        // seconds onto wall time.
        Protocol.Emit(new() {
            ["event"] = "ready", ["startedAtMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Elapsed() * 1000,
            ["clicks"] = clicks, ["cursorEmbedded"] = false,
            ["width"] = encoder.Width, ["height"] = encoder.Height, ["sourceWidth"] = srcW, ["sourceHeight"] = srcH,
            ["backingScale"] = backingScale, ["scaleMethod"] = "windows-graphics-capture", ["requestedHeight"] = requested,
            ["bounds"] = new Dictionary<string, object?> { ["x"] = Region.Left, ["y"] = Region.Top, ["width"] = Region.Width, ["height"] = Region.Height }
        });
    }

    /// <summary>
    /// With a screenRect of positive width, a monitor scores its overlap area minus the width and
    /// height mismatch. Example: wanted 0,0 1920x1080; an identical monitor scores 2,073,600, and
    /// one at 1920,0 scores 0. Without a screenRect, a monitor with bit 0 of dwFlags set scores 1.
    /// Ties keep the first one enumerated.
    /// </summary>
    static IntPtr FindMonitor(JsonElement spec, out Native.RECT rect)
    {
        Native.RECT wanted = default;
        bool hasWanted = false;
        if (spec.TryGetProperty("screenRect", out var screen) && screen.ValueKind == JsonValueKind.Object)
        {
            wanted = new Native.RECT { Left = (int)Protocol.Num(screen, "x", 0), Top = (int)Protocol.Num(screen, "y", 0) };
            wanted.Right = wanted.Left + (int)Protocol.Num(screen, "width", 0);
            wanted.Bottom = wanted.Top + (int)Protocol.Num(screen, "height", 0);
            // Only the width is checked; a zero height still counts as a wanted rectangle.
            hasWanted = wanted.Width > 0;
        }
        IntPtr best = IntPtr.Zero;
        Native.RECT bestRect = default; long bestScore = long.MinValue;
        Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr m, IntPtr dc, ref Native.RECT bounds, IntPtr data) =>
        {
            var info = new Native.MONITORINFOEX { cbSize = Marshal.SizeOf<Native.MONITORINFOEX>() };
            Native.GetMonitorInfo(m, ref info);
            Native.RECT r = info.rcMonitor;
            long score = hasWanted
                ? Math.Max(0L, Math.Min(r.Right, wanted.Right) - Math.Max(r.Left, wanted.Left))
                  * Math.Max(0L, Math.Min(r.Bottom, wanted.Bottom) - Math.Max(r.Top, wanted.Top))
                  - Math.Abs(r.Width - wanted.Width) - Math.Abs(r.Height - wanted.Height)
                : (info.dwFlags & 1) != 0 ? 1L : 0L;
            if (score > bestScore) { bestScore = score; best = m; bestRect = r; }
            return true;
        }, IntPtr.Zero);
        if (best == IntPtr.Zero) throw new InvalidOperationException("Selected display is unavailable");
        rect = bestRect;
        return best;
    }

    void UpdateWindowRegion()
    {
        // Only window captures update Region; a failed DWM call or an empty width keeps the
        // previous value.
        if (window == IntPtr.Zero) return;
        if (Native.DwmGetWindowAttribute(window, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out Native.RECT bounds,
                Marshal.SizeOf<Native.RECT>()) == 0 && bounds.Width > 0)
            Region = bounds;
    }

    void OnFrame(Windows.Graphics.Capture.Direct3D11CaptureFramePool sender, object args)
    {
        // The frame is taken and disposed even while paused or stopping, so pool buffers keep
        // recycling.
        using var frame = sender.TryGetNextFrame();
        if (frame == null || IsStopping || IsPaused) return;
        try
        {
            var access = frame.Surface.As<Native.IDirect3DDxgiInterfaceAccess>();
            var iid = Native.Texture2DIid;
            using var texture = new ID3D11Texture2D(access.GetInterface(ref iid));
            // Content smaller than the source is copied into the top-left corner only, and the
            // rest of latest keeps older pixels; larger content is clipped to the source size.
            int width = Math.Min(srcW, frame.ContentSize.Width), height = Math.Min(srcH, frame.ContentSize.Height);
            // Pool is created for the initial size; sizes can still differ while resizes are in flight
            lock (gate)
            {
                if (width == srcW && height == srcH && texture.Description.Width == srcW && texture.Description.Height == srcH)
                    context!.CopyResource(latest, texture);
                else
                    context!.CopySubresourceRegion(latest, 0, 0, 0, 0, texture, 0,
                        new Box(0, 0, 0, width, height, 1));
                // Waiting for the copy before setting dirty, still under gate, means the encoder
                // side never reads a partly written shared texture.
                WaitGpu(context!, captureDone!);
                // The capture time on the pause-excluding clock later becomes this frame's
                // timestamp.
                latestTime = Elapsed();
                dirty = true;
                haveFrame = true;
            }
        }
        catch (Exception exception)
        {
            Note("capture frame failed: " + exception.Message);
        }
    }

    // One encode job per output frame interval, latest-frame based, on a dedicated thread.
    // Encoding never runs on WinRT callbacks; no work queue backs up
    void WriterLoop()
    {
        // Targets are tick times period on this thread's own stopwatch, so late wakeups do not
        // accumulate drift; at 30 fps, tick 10 targets about 333 ms.
        var clockCpu = Stopwatch.StartNew();
        long tick = 0;
        double period = 1d / fps;
        double lastWindow = 0d;
        while (!stopRequested.IsSet)
        {
            tick++;
            double wait = tick * period - clockCpu.Elapsed.TotalSeconds;
            if (wait < -period)
            {
                // Fell behind by more than one interval: skip ahead, never burst to catch up
                tick = (long)Math.Ceiling(clockCpu.Elapsed.TotalSeconds / period);
                wait = tick * period - clockCpu.Elapsed.TotalSeconds;
            }
            // Waiting on stopRequested instead of sleeping lets Stop wake the loop at once.
            if (wait > 0) stopRequested.Wait(TimeSpan.FromSeconds(wait));
            if (stopRequested.IsSet) break;
            // A window's region is refreshed at most every 0.2 s.
            if (window != IntPtr.Zero && clockCpu.Elapsed.TotalSeconds - lastWindow > 0.2)
            {
                lastWindow = clockCpu.Elapsed.TotalSeconds;
                UpdateWindowRegion();
            }
            // Without a new capture nothing is written, so a static screen produces no duplicate
            // frames.
            WriteLatest(false);
        }
    }

    void WriteLatest(bool tail)
    {
        ID3D11Texture2D? frame;
        double t;
        lock (gate)
        {
            // A tail write ignores dirty so the last image is written again at stop time; paused
            // writes are skipped.
            if (!haveFrame || (!dirty && !tail) || paused) return;
            frame = ring![ringIndex];
            ringIndex = (ringIndex + 1) % ring.Length;
            // The copy runs under gate so a capture cannot overwrite latest while it is read.
            encContext!.CopyResource(frame, encShared!);
            WaitGpu(encContext!, encodeCopyDone!);
            // A tail frame is stamped with the current time, so the recording lasts until the
            // stop.
            t = tail ? Elapsed() : latestTime;
            dirty = false;
        }
        // The first written frame defines time zero and emits firstFrame once.
        if (firstTime < 0) { firstTime = t; Protocol.Emit(new() { ["event"] = "firstFrame", ["t"] = t, ["pixelWidth"] = srcW, ["pixelHeight"] = srcH }); }
        double pts = t - firstTime;
        // Timestamps must strictly increase: a repeat of 2.000 after 2.000 becomes 2.001, while a
        // non-increasing tail frame is dropped.
        if (pts <= lastPts)
        {
            if (tail) return;
            pts = lastPts + 0.001;
        }
        try
        {
            var sw = Stopwatch.StartNew();
            // Times are in 100 ns units: 1.5 s becomes 15,000,000, and the duration at 30 fps is
            // 333,333.
            encoder!.Write(frame!, (long)Math.Round(pts * 10_000_000), 10_000_000 / fps);
            writeSeconds += sw.Elapsed.TotalSeconds;
            written++;
            lastPts = pts;
            Timing(pts);
            // Stats are emitted when more than 5 s of frame time has passed since the last report.
            if (t - lastStats > 5)
            {
                lastStats = t;
                Protocol.Emit(new() { ["event"] = "stats", ["frames"] = written, ["dropped"] = dropped,
                    ["avgWriteMs"] = Math.Round(writeSeconds / Math.Max(1, written) * 1000, 2), ["t"] = t });
                Note($"stats t={t:F1} frames={written} avgWriteMs={writeSeconds/Math.Max(1,written)*1000:F2} dropped={dropped}");
            }
        }
        catch (Exception exception)
        {
            // A failed write counts as dropped and leaves lastPts unchanged, so later timestamps
            // still increase.
            dropped++;
            Note("write failed: " + exception.Message);
        }
    }

    // Query-based wait, bounded
    static void WaitGpu(ID3D11DeviceContext ctx, ID3D11Query query)
    {
        // The event is ended and flushed so the GPU receives it; polling then yields until the
        // event signals or 500 ms pass, and returns in either case.
        ctx.End(query);
        ctx.Flush();
        var sw = Stopwatch.StartNew();
        while (!ctx.IsDataAvailable(query))
        {
            if (sw.ElapsedMilliseconds > 500) break;
            Thread.Yield();
        }
    }

    void Timing(double seconds)
    {
        // Each timestamp adds 8 bytes in native byte order; the buffer is flushed at 240 bytes,
        // which is 30 timestamps.
        timingBuffer.AddRange(BitConverter.GetBytes(seconds));
        if (timingBuffer.Count >= 240) FlushTiming();
    }

    void FlushTiming()
    {
        if (timingBuffer.Count == 0 || timing == null) return;
        // Write errors are swallowed, and the buffer is cleared either way.
        try { timing.Write(timingBuffer.ToArray(), 0, timingBuffer.Count); timing.Flush(); } catch {}
        timingBuffer.Clear();
    }

    public void Pause(bool value)
    {
        lock (clockLock)
        {
            double now = clock.Elapsed.TotalSeconds;
            // A repeated pause or resume does nothing. Example: pausing at 4 s and resuming at 6 s
            // adds 2 to pausedTotal.
            if (value && !paused) { paused = true; pausedAt = now; }
            if (!value && paused) { pausedTotal += now - (pausedAt < 0 ? now : pausedAt); pausedAt = -1; paused = false; }
        }
    }

    public void Stop()
    {
        // Stop can come from stdin, the stdin thread ending, or the item closing, on different
        // threads; the lock lets only the first call proceed.
        lock (gate) { if (stopping) return; stopping = true; }
        Note("stop requested");
        // The session and pool are closed before the writer is signalled, so no new captures
        // arrive during shutdown.
        try { session?.Dispose(); } catch {}
        try { pool?.Dispose(); } catch {}
        input?.Stop();
        stopRequested.Set();
        // The tail write below only runs after a successful join, so it never overlaps WriterLoop.
        bool joined = writerThread == null || writerThread.Join(15000);
        if (!joined) Note("encoder thread did not stop in 15 s");
        int exitCode = 0;
        try
        {
            // With no frame captured, the encoder is not finished and the process reports an error
            // with code 1.
            if (encoder == null || !haveFrame)
            {
                Protocol.Error("No valid frames were captured");
                exitCode = 1;
            }
            else
            {
                if (joined) WriteLatest(true);
                FlushTiming();
                timing?.Dispose(); timing = null;
                var sw = Stopwatch.StartNew();
                // Finish runs on a task limited to 90 s; a timeout is reported as a finalize error
                // with code 1.
                var finalize = System.Threading.Tasks.Task.Run(() => encoder.Finish());
                if (!finalize.Wait(TimeSpan.FromSeconds(90))) throw new TimeoutException("the encoder did not finish within 90 s");
                Note($"finalized in {sw.Elapsed.TotalSeconds:F1}s, frames={written}, dropped={dropped}");
                Protocol.Emit(new() { ["event"] = "stopped", ["duration"] = Elapsed(), ["dropped"] = dropped });
            }
        }
        catch (Exception exception)
        {
            Protocol.Error("Could not finalize recording: " + exception.Message);
            exitCode = 1;
        }
        finally
        {
            // A writer thread that has not left may still be inside Write, so the encoder is then
            // not disposed under it; the process ends right after.
            try { if (joined) encoder?.Dispose(); } catch {}
            // finished guarantees Finished is raised once, which releases Main.
            if (!finished) { finished = true; Finished?.Invoke(exitCode); }
        }
    }
}
