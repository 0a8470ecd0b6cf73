// Stand-in for Media Foundation off Windows (the Vortice.MediaFoundation interfaces that src/Encoder.cs
// calls): the sink writer encodes nothing. Its file is a plain-text listing of what it was given: a
// first line saying so, the output and input types, a line per sample and a last line at Finalize.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vortice.Direct3D11;
using WinRT;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    /// <summary>
    /// Does nothing, where Media Foundation must be started this way before its other calls work.
    /// </summary>
    public static void MFStartup(bool useLightVersion = false) {}
    public static void MFShutdown() {}
    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => new();
    public static IMFAttributes MFCreateAttributes(int initialSize) => new();
    public static IMFMediaType MFCreateMediaType() => new();
    public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, object? byteStream, IMFAttributes attributes) => new(url);
    public static IMFSample MFCreateSample() => new();

    /// <summary>
    /// A buffer as long as the texture's pixels, 4 bytes each; the pixels themselves are not there.
    /// </summary>
    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ID3D11Texture2D surface, int subresource, bool bottomUpWhenLinear) =>
        new((int)(surface.Description.Width * surface.Description.Height * 4));
}

public class IMFAttributes : ComStandIn
{
    internal readonly Dictionary<Guid, object> Values = new();

    public void Set<T>(Guid key, T value) where T : notnull => Values[key] = value;
    public string GetString(Guid key) => (string)Values[key];
}

public class IMFMediaType : IMFAttributes {}

public class IMFDXGIDeviceManager : ComStandIn
{
    public void ResetDevice(ID3D11Device device) {}
}

public interface IMF2DBuffer : IDisposable
{
    int ContiguousLength { get; }
}

public class IMFMediaBuffer(int length) : ComStandIn, IMF2DBuffer
{
    public int CurrentLength { get; set; }
    public int ContiguousLength => length;
}

public class IMFSample : ComStandIn
{
    internal int Length;

    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }
    public void AddBuffer(IMFMediaBuffer buffer) => Length += buffer.CurrentLength;
}

public class IMFTransform : ComStandIn
{
    static readonly Guid FriendlyName = new("314ffbae-5b41-4c95-9c19-4e7d586face3");

    public IMFAttributes Attributes
    {
        get
        {
            var attributes = new IMFAttributes();
            attributes.Set(FriendlyName, "stand-in H.264 encoder (encodes nothing)");
            return attributes;
        }
    }
}

public interface IMFSinkWriterEx : IDisposable
{
    void GetTransformForStream(int stream, int index, out Guid category, out IMFTransform? transform);
}

public class IMFSinkWriter : ComStandIn, IMFSinkWriterEx
{
    // The attributes and subtypes that the listing names, in the order it gives them.
    static readonly Dictionary<Guid, string> Names = new()
    {
        [new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5")] = "subtype",
        [new("1652c33d-d6b2-4012-b834-72030849a37d")] = "size",
        [new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0")] = "rate",
        [new("20332624-fb0d-4d9e-bd0d-cbf6786c102e")] = "bitrate",
        [new("c16eb52b-73a1-476f-8d62-839d6a020652")] = "keyframe-spacing",
        [new("ad76a80b-2d5c-4e0b-b375-64e520137036")] = "profile",
        [new("34363248-0000-0010-8000-00aa00389b71")] = "H264",
        [new("00000015-0000-0010-8000-00aa00389b71")] = "ARGB32",
        [new("00000016-0000-0010-8000-00aa00389b71")] = "RGB32",
    };
    static readonly Guid VideoEncoderCategory = new("f79eac7d-e545-4387-bdee-d647d7bde42a");

    readonly StreamWriter listing;
    IMFAttributes? output, input;
    int samples;

    internal IMFSinkWriter(string file) => listing = new StreamWriter(file);

    /// <summary>
    /// Always stream 0, and only the last type added is kept, where the real sink writer numbers
    /// each added stream.
    /// </summary>
    public int AddStream(IMFMediaType type) { output = type; return 0; }
    public void SetInputMediaType(int stream, IMFMediaType type, IMFAttributes encoding) => input = type;

    public void BeginWriting()
    {
        listing.WriteLine("stand-in sink writer: nothing is encoded, this lists what it was given");
        listing.WriteLine("output " + Describe(output!));
        listing.WriteLine("input " + Describe(input!));
    }

    public void WriteSample(int stream, IMFSample sample)
    {
        samples++;
        listing.WriteLine($"sample time {sample.SampleTime} duration {sample.SampleDuration} length {sample.Length}");
    }

#pragma warning disable CS0465 // the sink writer's own name for finishing the file, as src/Encoder.cs calls it
    public void Finalize()
#pragma warning restore CS0465
    {
        listing.WriteLine($"finalized {samples} samples");
        listing.Flush();
    }

    public void GetTransformForStream(int stream, int index, out Guid category, out IMFTransform? transform)
    {
        category = VideoEncoderCategory;
        transform = index == 0 ? new IMFTransform() : null;
    }

    protected override void Release() => listing.Dispose();

    static string Describe(IMFAttributes type) => string.Join(" ", Names.Where(name => type.Values.ContainsKey(name.Key))
        .Select(name => name.Value + " " + type.Values[name.Key] switch
        {
            Guid subtype => Names.GetValueOrDefault(subtype, subtype.ToString()),
            // Sizes and rates are two 32-bit values packed into one.
            ulong pair => $"{pair >> 32}{(name.Value == "rate" ? "/" : "x")}{(uint)pair}",
            var value => value.ToString(),
        }));
}
