// Stand-in for Direct3D 11 and DXGI off Windows (the Vortice.Direct3D11 and Vortice.DXGI interfaces
// that src/ calls): devices and contexts do no GPU work, textures keep their description but no
// pixels, copies do nothing and queries are done at once.
using System;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;
using WinRT;

namespace Vortice.DXGI
{
    public interface IDXGIDevice : IDisposable
    {
        nint NativePointer { get; }
    }

    public interface IDXGIResource : IDisposable
    {
        nint SharedHandle { get; }
    }
}

namespace Vortice.Direct3D11
{
    [Flags] public enum DeviceCreationFlags { None = 0, BgraSupport = 0x20, VideoSupport = 0x800 }
    [Flags] public enum BindFlags { None = 0, ShaderResource = 0x8, RenderTarget = 0x20 }
    public enum ResourceUsage { Default = 0 }
    [Flags] public enum CpuAccessFlags { None = 0 }
    [Flags] public enum ResourceOptionFlags { None = 0, Shared = 0x2 }
    public enum QueryType { Event = 0 }

    public record struct QueryDescription(QueryType Query);

    public record struct Texture2DDescription(Format Format, uint Width, uint Height, uint MipLevels, uint ArraySize,
        BindFlags BindFlags, ResourceUsage Usage, CpuAccessFlags CPUAccessFlags, uint SampleCount, uint SampleQuality,
        ResourceOptionFlags MiscFlags);

    public static class D3D11
    {
        /// <summary>
        /// Every argument is ignored and a device always comes back with Result.Ok, unlike Direct3D
        /// 11, which can fail on the driver type or feature levels asked for.
        /// </summary>
        public static Result D3D11CreateDevice(nint adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[] featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext)
        {
            device = new ID3D11Device();
            immediateContext = new ID3D11DeviceContext();
            return Result.Ok;
        }
    }

    /// <summary>
    /// Also the WinRT device: CreateDirect3D11DeviceFromDXGIDevice hands back the DXGI device's pointer.
    /// </summary>
    public class ID3D11Device : ComStandIn, IDXGIDevice, Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice
    {
        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) => new(description);
        public ID3D11Query CreateQuery(QueryDescription description) => new();
        public T OpenSharedResource<T>(nint handle) => (T)FromPointer(handle);
    }

    public interface ID3D11Multithread : IDisposable
    {
        void SetMultithreadProtected(bool value);
    }

    public class ID3D11DeviceContext : ComStandIn, ID3D11Multithread
    {
        public void SetMultithreadProtected(bool value) {}
        /// <summary>
        /// Copies nothing, where Direct3D 11 copies the source's contents into the destination on
        /// the GPU.
        /// </summary>
        public void CopyResource(ID3D11Texture2D destination, ID3D11Texture2D source) {}
        public void CopySubresourceRegion(ID3D11Texture2D destination, uint destinationSubresource, uint x, uint y, uint z,
            ID3D11Texture2D source, uint sourceSubresource, Box? sourceBox = null) {}
        public void End(ID3D11Query query) {}
        public void Flush() {}
        /// <summary>
        /// Always true, where a Direct3D 11 event query has no data until the GPU reaches its End,
        /// so a wait loop on it ends at once here.
        /// </summary>
        public bool IsDataAvailable(ID3D11Query query) => true;
    }

    public class ID3D11Query : ComStandIn {}

    public class ID3D11Texture2D : ComStandIn, IDXGIResource
    {
        public ID3D11Texture2D(Texture2DDescription description) => Description = description;

        /// <summary>
        /// Another reference to the texture that the pointer leads to.
        /// </summary>
        public ID3D11Texture2D(nint pointer) : this(((ID3D11Texture2D)FromPointer(pointer)).Description) {}

        public Texture2DDescription Description { get; }
        public nint SharedHandle => NativePointer;
    }
}
