// Stand-in for Windows.Graphics.Capture off Windows (with the WinRT types around it that src/ calls):
// items are sized from the desktop of the native stand-in, and after StartCapture the frame pool
// raises FrameArrived about 60 times a second on a background thread, each frame handing out a
// texture of the item's size, until the session or the pool is disposed. A window item raises Closed
// once when its window is gone.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using PririRio.Capture;
using Vortice.Direct3D11;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        /// <summary>
        /// Answers by reflection on whatever type Type.GetType finds for the name, so an unresolved
        /// name gives false; WinRT checks the installed metadata instead.
        /// </summary>
        public static bool IsPropertyPresent(string typeName, string propertyName) =>
            Type.GetType(typeName)?.GetProperty(propertyName) != null;
    }
}

namespace Windows.Graphics
{
    public record struct SizeInt32(int Width, int Height);
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice {}
    public interface IDirect3DSurface : IDisposable {}
}

namespace Windows.Graphics.Capture
{
    public sealed class GraphicsCaptureItem : ComStandIn
    {
        internal readonly nint Window;
        int closed;

        GraphicsCaptureItem(SizeInt32 size, nint window) { Size = size; Window = window; }

        public SizeInt32 Size { get; }
        public event TypedEventHandler<GraphicsCaptureItem, object>? Closed;

        public static T As<T>() => (T)(object)new Interop();
        public static GraphicsCaptureItem FromAbi(nint pointer) => (GraphicsCaptureItem)FromPointer(pointer);

        /// <summary>
        /// Raises Closed once, the first time the item's window is found gone; a display stays.
        /// </summary>
        internal bool CheckClosed()
        {
            if (Window == 0 || Native.IsWindow(Window)) return false;
            if (Interlocked.Exchange(ref closed, 1) == 0) Closed?.Invoke(this, null!);
            return true;
        }

        sealed class Interop : Native.IGraphicsCaptureItemInterop
        {
            public nint CreateForWindow(nint window, ref Guid iid)
            {
                Marshal.ThrowExceptionForHR(Native.DwmGetWindowAttribute(window, Native.DWMWA_EXTENDED_FRAME_BOUNDS,
                    out Native.RECT bounds, Marshal.SizeOf<Native.RECT>()));
                return new GraphicsCaptureItem(new(bounds.Width, bounds.Height), window).NativePointer;
            }

            public nint CreateForMonitor(nint monitor, ref Guid iid)
            {
                var info = new Native.MONITORINFOEX { cbSize = Marshal.SizeOf<Native.MONITORINFOEX>() };
                if (!Native.GetMonitorInfo(monitor, ref info)) throw new ArgumentException("no such monitor");
                return new GraphicsCaptureItem(new(info.rcMonitor.Width, info.rcMonitor.Height), 0).NativePointer;
            }
        }
    }

    public sealed class Direct3D11CaptureFramePool : ComStandIn
    {
        readonly ID3D11Texture2D texture;
        readonly SizeInt32 size;
        volatile bool disposed;

        Direct3D11CaptureFramePool(SizeInt32 size)
        {
            this.size = size;
            texture = new(new Texture2DDescription(Vortice.DXGI.Format.B8G8R8A8_UNorm, (uint)size.Width, (uint)size.Height, 1, 1,
                BindFlags.ShaderResource | BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None));
        }

        public event TypedEventHandler<Direct3D11CaptureFramePool, object>? FrameArrived;

        /// <summary>
        /// The device, format and buffer count are ignored; only the size is used.
        /// </summary>
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size) => new(size);

        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => new(this, item);

        /// <summary>
        /// Each call until disposal hands out a new frame over the same texture, where Windows
        /// returns null when no frame is waiting.
        /// </summary>
        public Direct3D11CaptureFrame? TryGetNextFrame() => disposed ? null : new(new Surface(texture), size);

        protected override void Release() => disposed = true;

        internal void Run(GraphicsCaptureSession session, GraphicsCaptureItem item)
        {
            var clock = Stopwatch.StartNew();
            for (long tick = 1; !disposed && !session.Disposed; tick++)
            {
                int wait = (int)(tick * 1000 / 60 - clock.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
                if (disposed || session.Disposed || item.CheckClosed()) break;
                FrameArrived?.Invoke(this, null!);
            }
        }

        sealed class Surface(ID3D11Texture2D texture) : IDirect3DSurface, Native.IDirect3DDxgiInterfaceAccess
        {
            public nint GetInterface(ref Guid iid) => texture.NativePointer;
            public void Dispose() {}
        }
    }

    public sealed class Direct3D11CaptureFrame(IDirect3DSurface surface, SizeInt32 contentSize) : IDisposable
    {
        public IDirect3DSurface Surface { get; } = surface;
        public SizeInt32 ContentSize { get; } = contentSize;
        /// <summary>
        /// Does nothing, where disposing a frame in Windows gives its buffer back to the pool.
        /// </summary>
        public void Dispose() {}
    }

    public sealed class GraphicsCaptureSession : ComStandIn
    {
        readonly Direct3D11CaptureFramePool pool;
        readonly GraphicsCaptureItem item;
        internal volatile bool Disposed;

        internal GraphicsCaptureSession(Direct3D11CaptureFramePool pool, GraphicsCaptureItem item) { this.pool = pool; this.item = item; }

        public bool IsCursorCaptureEnabled { get; set; } = true;
        public bool IsBorderRequired { get; set; } = true;

        public void StartCapture() => new Thread(() => pool.Run(this, item)) { IsBackground = true, Name = "capture" }.Start();

        protected override void Release() => Disposed = true;
    }
}
