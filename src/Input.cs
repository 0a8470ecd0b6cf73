/*
 * Records mouse clicks and moves inside the owner's capture region and emits them, with cursor
 * images, through Protocol.Emit. A dedicated thread installs a low-level mouse hook and runs the
 * message loop the hook needs. The hook callback only filters events and queues them. A second
 * thread drains the queue, turns screen coordinates into region fractions and attaches the cursor
 * shape. Stop ends both threads: it quits the hook thread's loop and completes the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace PririRio.Capture;

internal sealed class Input
{
    public bool Running { get; private set; }
    private readonly Recorder owner;
    private Thread? thread;
    private uint threadId;
    private nint hook;
    /// <summary>
    /// Keeps the hook delegate referenced for as long as the native hook can call it, so the
    /// garbage collector cannot reclaim it.
    /// </summary>
    private Native.LowLevelMouseProc? proc;
    private nint lastCursor = nint.Zero;
    private string currentId = "";
    private readonly HashSet<nint> sent = new();
    /// <summary>
    /// The queue is bounded to 4096 items, and TryAdd drops events when it is full, so the hook
    /// callback never blocks.
    /// </summary>
    private readonly BlockingCollection<(bool click, int button, int x, int y, double at)> queue = new(4096);
    private double lastMove;
    private Thread? worker;

    public Input(Recorder owner) => this.owner = owner;

    public bool Start()
    {
        var ready = new ManualResetEventSlim();
        thread = new Thread(() =>
        {
            threadId = Native.GetCurrentThreadId();
            proc = Hook;
            hook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, proc, Native.GetModuleHandle(null), 0);
            // Running becomes true only if the hook was installed. If the 3-second wait below
            // times out first, Start returns the default false.
            Running = hook != nint.Zero;
            ready.Set();
            // GetMessage returns 0 on WM_QUIT and -1 on error, and either ends the loop, after
            // which the hook is removed on the thread that installed it.
            while (Native.GetMessage(out _, nint.Zero, 0, 0) > 0) { }
            if (hook != nint.Zero) Native.UnhookWindowsHookEx(hook);
        })
        { IsBackground = true, Name = "mouse" };
        thread.Start();
        worker = new Thread(Work) { IsBackground = true, Name = "mouse-events" };
        worker.Start();
        ready.Wait(3000);
        return Running;
    }

    public void Stop()
    {
        if (threadId != 0) Native.PostThreadMessage(threadId, Native.WM_QUIT, nint.Zero, nint.Zero);
        queue.CompleteAdding();
    }

    private void Work()
    {
        foreach (var item in queue.GetConsumingEnumerable())
        {
            try
            {
                var r = owner.Region;
                // Maps screen pixels to fractions of the region. With Left 100, Width 800 and x
                // 500, the result is (500 - 100) / 800 = 0.5. Math.Max guards against a zero
                // width, and events outside 0 to 1 are skipped.
                double x = (item.x - r.Left) / (double)Math.Max(1, r.Width);
                double y = (item.y - r.Top) / (double)Math.Max(1, r.Height);
                if (x < 0 || x > 1 || y < 0 || y > 1) continue;
                var payload = new Dictionary<string, object?>
                {
                    ["event"] = item.click ? "click" : "move",
                    ["t"] = item.at,
                    ["x"] = x,
                    ["y"] = y,
                    ["button"] = item.button,
                };
                var cursor = CurrentCursor();
                if (cursor != null) payload["cursor"] = cursor;
                // cursorId is sent with every event, even when no new cursor image is attached.
                payload["cursorId"] = currentId;
                Protocol.Emit(payload);
            }
            catch { }
        }
    }

    private nint Hook(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && !owner.IsPaused && !owner.IsStopping)
        {
            try
            {
                int message = wParam.ToInt32();
                bool click = message is Native.WM_LBUTTONDOWN or Native.WM_RBUTTONDOWN;
                if (click || message == Native.WM_MOUSEMOVE)
                {
                    double at = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
                    // Clicks always pass. Moves pass only when more than 1/60 s (about 16.7 ms)
                    // has elapsed since the last accepted move, and clicks do not reset that
                    // timer.
                    if (click || at - lastMove > 1.0 / 60)
                    {
                        if (!click) lastMove = at;
                        var h = Marshal.PtrToStructure<Native.MSLLHOOKSTRUCT>(lParam);
                        queue.TryAdd((click, message == Native.WM_RBUTTONDOWN ? 2 : 1, h.pt.X, h.pt.Y, owner.Elapsed()));
                    }
                }
            }
            catch { }
        }
        // Every call, whether filtered, ignored or failed, is passed on to the next hook.
        return Native.CallNextHookEx(hook, code, wParam, lParam);
    }

    private Dictionary<string, object?>? CurrentCursor()
    {
        Native.CURSORINFO info = new() { cbSize = Marshal.SizeOf<Native.CURSORINFO>() };
        if (!Native.GetCursorInfo(ref info) || info.hCursor == nint.Zero) return null;
        // Only a cursor change does any work. The id is updated on each change, and an image is
        // produced once per handle, until the sent set holds more than 256 handles. A handle whose
        // image fails is not marked as sent.
        if (info.hCursor == lastCursor) return null;
        lastCursor = info.hCursor;
        currentId = "win-" + info.hCursor.ToInt64().ToString("x");
        if (sent.Contains(info.hCursor) || sent.Count > 256) return null;
        byte[]? image = CursorImage(info.hCursor, out double hotX, out double hotY);
        if (image == null) return null;
        sent.Add(info.hCursor);
        return new() { ["id"] = currentId, ["url"] = "data:image/png;base64," + Convert.ToBase64String(image), ["hotX"] = hotX, ["hotY"] = hotY };
    }

    static byte[]? CursorImage(nint cursor, out double hotX, out double hotY)
    {
        hotX = hotY = 0;
        if (!Native.GetIconInfo(cursor, out var icon)) return null;
        try
        {
            int width, height;
            // Monochrome cursors have no color bitmap, and their mask stacks two masks vertically,
            // so only half its height is used.
            if (icon.hbmColor != nint.Zero && Native.GetObject(icon.hbmColor, Marshal.SizeOf<Native.BITMAP>(), out var bm) != 0)
            { width = bm.bmWidth; height = bm.bmHeight; }
            else if (Native.GetObject(icon.hbmMask, Marshal.SizeOf<Native.BITMAP>(), out var maskBm) != 0)
            { width = maskBm.bmWidth; height = maskBm.bmHeight / 2; }
            else return null;
            if (width <= 0 || height <= 0 || width > 256 || height > 256) return null;
            // The hotspot is stored as a fraction of the size, so a hotspot of 16 in a
            // 32-pixel-wide cursor gives 0.5.
            hotX = icon.xHotspot / (double)width;
            hotY = icon.yHotspot / (double)height;
            // Drawing the cursor over black and over white recovers transparency. The brightening
            // of a pixel between the two renderings is how much background shows through.
            var black = Render(cursor, width, height, 0x000000);
            var white = Render(cursor, width, height, 0xFFFFFF);
            if (black == null || white == null) return null;
            var result = new byte[width * height * 4];
            for (int i = 0; i < width * height; i++)
            {
                int o = i * 4;
                // An opaque pixel looks the same on both backgrounds, which gives alpha 255. A
                // fully transparent one rises from 0 to 255, which gives alpha 0.
                int alpha = 255 - Math.Max(white[o] - black[o], Math.Max(white[o + 1] - black[o + 1], white[o + 2] - black[o + 2]));
                alpha = Math.Clamp(alpha, 0, 255);
                result[o + 3] = (byte)alpha;
                if (alpha > 0)
                {
                    // The black rendering is premultiplied, so dividing by alpha restores each
                    // channel: 64 at alpha 128 becomes 127. Indices 0 and 2 are swapped to turn
                    // the BGRA order of the DIB into the RGBA order that Png.Encode takes.
                    result[o] = (byte)Math.Min(255, black[o + 2] * 255 / alpha);
                    result[o + 1] = (byte)Math.Min(255, black[o + 1] * 255 / alpha);
                    result[o + 2] = (byte)Math.Min(255, black[o] * 255 / alpha);
                }
            }
            return Png.Encode(result, width, height);
        }
        finally
        {
            // GetIconInfo gives the caller its own copies of the bitmaps, which are deleted here.
            if (icon.hbmColor != nint.Zero) Native.DeleteObject(icon.hbmColor);
            if (icon.hbmMask != nint.Zero) Native.DeleteObject(icon.hbmMask);
        }
    }

    private static unsafe byte[]? Render(nint cursor, int width, int height, uint background)
    {
        Native.BITMAPINFOHEADER h = new()
        {
            biSize = Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
            biWidth = width,
            biHeight = -height,
            biPlanes = 1,
            biBitCount = 32,
        };
        nint memory = Native.CreateCompatibleDC(nint.Zero);
        nint bitmap = Native.CreateDIBSection(memory, ref h, 0, out nint bits, nint.Zero, 0);
        if (bitmap == nint.Zero) { Native.DeleteDC(memory); return null; }
        nint old = Native.SelectObject(memory, bitmap);
        try
        {
            uint* pixels = (uint*)bits;
            // Each 32-bit pixel is prefilled with the background before the cursor is drawn over
            // it.
            for (int i = 0; i < width * height; i++) pixels[i] = background;
            Native.DrawIconEx(memory, 0, 0, cursor, width, height, 0, nint.Zero, 0x0003);
            var data = new byte[width * height * 4];
            Marshal.Copy(bits, data, 0, data.Length);
            return data;
        }
        finally
        {
            // The previous object is selected back before the bitmap is deleted, because a bitmap
            // still selected into a DC is not deleted.
            Native.SelectObject(memory, old);
            Native.DeleteObject(bitmap);
            Native.DeleteDC(memory);
        }
    }
}
